/*
 * Bridges Microsoft.Extensions.Logging to a single callback. The provider gives each requested
 * category a logger that renders the message, prefixes the category name, and passes level, text
 * and exception to the shared sink. Scopes are accepted but carry nothing, and every level counts
 * as enabled, so any filtering has to happen in the sink.
 */
using Microsoft.Extensions.Logging;

namespace Dorico
{
    internal sealed class ForwardingLoggerProvider : ILoggerProvider
    {
        private readonly Action<LogLevel, string, Exception?> sink;

        public ForwardingLoggerProvider(Action<LogLevel, string, Exception?> sink)
        {
            // A null sink fails here, at construction, rather than at the first log call.
            this.sink = sink ?? throw new ArgumentNullException(nameof(sink));
        }

        public ILogger CreateLogger(string categoryName) => new ForwardingLogger(categoryName, this.sink);

        public void Dispose()
        {
            
        }

        private sealed class ForwardingLogger : ILogger
        {
            private readonly string categoryName;
            private readonly Action<LogLevel, string, Exception?> sink;

            public ForwardingLogger(string categoryName, Action<LogLevel, string, Exception?> sink)
            {
                this.categoryName = categoryName;
                this.sink = sink;
            }

            public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string>? formatter)
            {
                // Without a formatter there is no text to render, so the entry is dropped.
                if (formatter is null)
                {
                    return;
                }

                // For example, category "Net" and message "sent" give "[Net] sent".
                string rendered = "[" + this.categoryName + "] " + formatter(state, exception);

                this.sink(logLevel, rendered, exception);
            }

            private sealed class NullScope : IDisposable
            {
                public static readonly NullScope Instance = new NullScope();
                public void Dispose()
                {
                    
                }
            }
        }
    }
}
