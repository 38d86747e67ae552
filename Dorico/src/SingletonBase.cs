namespace StreamDeckTools
{
    /// <summary>
    /// Gives T one shared instance, created on first use; creation is thread-safe.
    /// </summary>
    public class SingletonBase<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance => instance.Value;
    }
}
