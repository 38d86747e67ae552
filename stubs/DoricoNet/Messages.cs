// Stands in for the DoricoNet client library, which no registry here serves: the messages of
// Dorico's Remote Control API and what is made of its answers.
using DoricoNet.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DoricoNet.Requests
{
    /// <summary>
    /// One JSON message to Dorico. Answer is the "message" kind that answers it; null takes the
    /// next message, whatever its kind.
    /// </summary>
    public class Request
    {
        public Request(string message, string answer)
        {
            Json = new JObject { ["message"] = message };
            Answer = answer;
        }

        public JObject Json { get; }

        public string Answer { get; }

        public JToken this[string name]
        {
            get => Json[name];
            set => Json[name] = value;
        }

        public override string ToString() => Json.ToString(Formatting.None);
    }
}

namespace DoricoNet.Commands
{
    /// <summary>
    /// A command as written on a key: a name, optionally followed by "?param=value&amp;…".
    /// </summary>
    public class Command : Requests.Request
    {
        public Command(string command) : base("command", "response")
        {
            this["command"] = command;
        }
    }
}

namespace DoricoNet.Responses
{
    /// <summary>
    /// Code is Dorico's code, e.g. "kOK"; Message is its detail text, or the code when it gives none.
    /// </summary>
    public class Response
    {
        public Response(JObject json)
        {
            Code = (string)json["code"] ?? (string)json["message"] ?? string.Empty;
            Message = (string)json["detail"] ?? Code;
        }

        public string Code { get; }

        public string Message { get; }
    }

    public class AppInfo
    {
        public string Variant { get; set; }

        public string Number { get; set; }

        /// <summary>
        /// E.g. "Pro 5.1.0".
        /// </summary>
        public override string ToString() => $"{Variant} {Number}".Trim();
    }

    public class CommandInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// Null when Dorico gives none.
        /// </summary>
        public string DisplayName { get; set; }

        public string[] RequiredParameters { get; set; } = [];

        public string[] OptionalParameters { get; set; } = [];
    }
}

namespace DoricoNet.Exceptions
{
    public class DoricoException : Exception
    {
        public DoricoException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// A failure that comes with Dorico's answer.
    /// </summary>
    public class DoricoException<T> : DoricoException
    {
        public DoricoException(T response, string message, Exception inner = null) : base(message, inner)
        {
            Response = response;
        }

        public T Response { get; }
    }
}

namespace DoricoNet.DataStructures
{
    /// <summary>
    /// Dorico's commands, also as a tree of their dotted names: "NoteInput.Pitch.Up" lies in the
    /// node "Pitch" under the node "NoteInput" under the root.
    /// </summary>
    public class CommandCollection : IEnumerable<CommandInfo>
    {
        private readonly List<CommandInfo> commands;

        public CommandCollection(IEnumerable<CommandInfo> commands)
        {
            this.commands = commands.ToList();
            foreach (var command in this.commands)
            {
                var node = OrganizedItems;
                var names = command.Name.Split('.');
                foreach (var name in names.Take(names.Length - 1))
                {
                    var child = node.ChildNodes.FirstOrDefault(c => c.Path == name);
                    if (child == null)
                    {
                        child = new CommandNode(name);
                        node.ChildNodes.Add(child);
                    }
                    node = child;
                }
                node.Values.Add(command);
            }
        }

        public CommandNode OrganizedItems { get; } = new CommandNode(string.Empty);

        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public CommandInfo this[string name] => commands.FirstOrDefault(c => c.Name == name);

        public IEnumerator<CommandInfo> GetEnumerator() => commands.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Path is the node's own part of the dotted names; ChildNodes are its sub-folders and Values
    /// the commands directly in it.
    /// </summary>
    public class CommandNode(string path)
    {
        public string Path { get; } = path;

        public List<CommandNode> ChildNodes { get; } = new();

        public List<CommandInfo> Values { get; } = new();
    }
}
