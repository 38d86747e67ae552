// Stands in for Lea's EventAggregator, which no registry here serves: hands each published message
// to the handlers subscribed to its type.
namespace Lea
{
    public interface IEventAggregator
    {
        void Publish<T>(T message);

        /// <summary>
        /// Disposing the result ends the subscription.
        /// </summary>
        IDisposable Subscribe<T>(Action<T> handler);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<(Type Type, Delegate Handler)> handlers = new();

        public void Publish<T>(T message)
        {
            List<Action<T>> matching;
            lock (handlers)
            {
                matching = handlers.Where(h => h.Type == typeof(T)).Select(h => (Action<T>)h.Handler).ToList();
            }
            foreach (var handler in matching) handler(message);
        }

        public IDisposable Subscribe<T>(Action<T> handler)
        {
            var entry = (typeof(T), (Delegate)handler);
            lock (handlers)
            {
                handlers.Add(entry);
            }
            return new Subscription(() =>
            {
                lock (handlers)
                {
                    handlers.Remove(entry);
                }
            });
        }

        private sealed class Subscription(Action end) : IDisposable
        {
            public void Dispose() => end();
        }
    }
}
