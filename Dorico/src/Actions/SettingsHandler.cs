/*
 * Serves as a base for settings classes whose public properties carry JSON names and marker
 * attributes. The constructor reads those attributes once from the runtime type and builds lookups
 * keyed by JSON name. HandleSetting writes one incoming string into the matching property with
 * type conversion. EnumerateChangedProperties compares an incoming JSON object with the current
 * serialized state to decide whether a save is pending and whether it may be delayed.
 * SaveDynamicContent blanks properties marked DoNotSave and keeps their values until
 * RestoreDynamicContent puts them back, and ContentSaver offers the same pair without instance
 * state.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dorico.Actions
{
    /// <summary>
    /// Marks a property whose value may be empty; without it, HandleSetting refuses empty values,
    /// and an empty changed value turns off delayed save.
    /// </summary>
    public class CanBeEmptyAttribute : Attribute { }

    public class SettingsHandler
    {
        /// <summary>
        /// GetType returns the derived settings class, so the attributes read are those on its
        /// properties. Properties without a JsonProperty name are left out of all three lookups,
        /// and two properties sharing one JSON name make ToDictionary throw. Lookups compare names
        /// ordinally, so case must match.
        /// </summary>
        internal SettingsHandler()
        {
            // Cache once per instance/type init
            var props = this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            // Build lookups: jsonPropertyName -> PropertyInfo
            jsonNameToProperty = props
                .Select(p => new
                {
                    Prop = p,
                    JsonName = p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName
                })
                .Where(x => !string.IsNullOrEmpty(x.JsonName))
                .ToDictionary(x => x!.JsonName!, x => x.Prop, StringComparer.Ordinal);

            // Json names for delayed-save and can-be-empty
            delayedSaveJsonNames = props
                .Where(p => Attribute.IsDefined(p, typeof(DelayedSaveAttribute)))
                .Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet(StringComparer.Ordinal)!;

            // A property must have both CanBeEmpty and a JsonProperty name to appear here, because
            // the set holds JSON names.
            canBeEmptyJsonNames = props
                .Where(p => Attribute.IsDefined(p, typeof(CanBeEmptyAttribute)))
                .Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet(StringComparer.Ordinal)!;

        }

        #region Private Fields

        /// <summary>
        /// Set by HandleSetting whenever a value actually changes; nothing in this class clears it.
        /// </summary>
        [JsonIgnore]
        public bool ChangeMade { get; set; }
        [JsonIgnore]
        public bool delayedSave = false;        // When true, certain changes will create a delayed save until a later triggered action runs RestoreDynamicContent
        /// <summary>
        /// Included in the log lines so entries can be traced to one action instance.
        /// </summary>
        [JsonIgnore]
        public string contextId { get; set; } = null;

        // Dynamic content saving and restoring
        [JsonIgnore]
        public bool pendingSave = false;
        /// <summary>
        /// Snapshot of the DoNotSave values taken by SaveDynamicContent and held until
        /// RestoreDynamicContent. The pendingSave flag above is set by EnumerateChangedProperties
        /// and cleared by RestoreDynamicContent.
        /// </summary>
        [JsonIgnore]
        private readonly List<SavedItem> savedItems = [];

        [JsonIgnore]
        private readonly Dictionary<string, System.Reflection.PropertyInfo> jsonNameToProperty;
        [JsonIgnore]
        private HashSet<string> delayedSaveJsonNames;
        [JsonIgnore]
        private HashSet<string> canBeEmptyJsonNames;
        private bool disposedValue;
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns true only when the property is found, the value converts, and it differs from
        /// the old value; oldValue is the value before the call, or null when no property matches.
        /// For example, an int property holding 3 returns false for "3" because the values are
        /// equal. For "4" it sets 4, marks ChangeMade and returns true. For "x" the parse fails, so
        /// it returns false and keeps 3.
        /// </summary>
        public bool HandleSetting(string jsonPropertyName, string newValue, out object oldValue)
        {
            // Frame 1 is the caller, so logs name the calling class with "PluginAction" removed;
            // for example, "FooPluginAction" becomes "Foo".
            string callerClassName = new StackTrace()?.GetFrame(1)?.GetMethod()?.DeclaringType?.Name?.Replace("PluginAction", "") ?? string.Empty;
            string callerMethodName = new StackTrace()?.GetFrame(1)?.GetMethod()?.Name ?? string.Empty;

            oldValue = null; object convertedValue = null;

            var type = this.GetType();
            // Scans the properties again by exact JSON name, and the first match wins.
            var prop = type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                           .FirstOrDefault(x => x.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName == jsonPropertyName);

            if (prop != null)
            {
                oldValue = prop.GetValue(this);

                bool canBeEmpty = prop.GetCustomAttribute<CanBeEmptyAttribute>() != null;

                // Null or empty input is refused here for any property without CanBeEmpty, so the
                // null branches for bool? and int? below are reached only for properties that have
                // it.
                if (string.IsNullOrEmpty(newValue) && !canBeEmpty)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                    {
                        string oldText = oldValue?.ToString();
                        if (oldValue is string os)
                        {
                            oldText = os.OnOneRow();
                        }
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"{callerClassName}:{callerMethodName} [{contextId} {prop.Name}({jsonPropertyName}): Not allowed to be empty, keeping old value '{oldText}']");
                    }
                    return false;
                }

                try
                {
                    if (prop.PropertyType == typeof(bool))
                    {
                        // A value that doesn't parse, here and for the types below, is refused
                        // and the old value kept.
                        if (bool.TryParse(newValue, out var parsed)) convertedValue = parsed; else return false;
                    }
                    else if (prop.PropertyType == typeof(bool?))
                    {
                        if (string.IsNullOrEmpty(newValue))
                        {
                            convertedValue = null;
                        }
                        else
                        {
                            if (bool.TryParse(newValue, out var parsed)) convertedValue = parsed; else return false;
                        }
                    }
                    else if (prop.PropertyType == typeof(int))
                    {
                        if (int.TryParse(newValue, out var parsed)) convertedValue = parsed; else return false;
                    }
                    else if (prop.PropertyType == typeof(int?))
                    {
                        if (string.IsNullOrEmpty(newValue))
                        {
                            convertedValue = null;
                        }
                        else
                        {
                            if (int.TryParse(newValue, out var parsed)) convertedValue = parsed; else return false;
                        }
                    }
                    else if (prop.PropertyType == typeof(string))
                    {
                        convertedValue = newValue;
                    }
                    else
                    {
                        // Any other type goes through Convert.ChangeType; a failed conversion
                        // throws and lands in the catch, which refuses the value.
                        convertedValue = Convert.ChangeType(newValue, prop.PropertyType);
                    }
                }
                catch
                {
                    return false;
                }

                // Compare properly
                bool areEqual =
                    (oldValue == null && convertedValue == null) ||
                    (oldValue != null && oldValue.Equals(convertedValue));

                // Boxed values compare by value, so a stored true equals a freshly parsed true and
                // nothing is written.
                if (!areEqual)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                    {
                        string oldText = oldValue is not string os ? oldValue?.ToString() : os.OnOneRow();
                        string newText = newValue is not string ns ? newValue?.ToString() : ns.OnOneRow();
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"{callerClassName}:{callerMethodName} [{contextId} {prop.Name}({jsonPropertyName}): '{oldText}' => '{newText}']");
                    }
                    prop.SetValue(this, convertedValue);
                    ChangeMade = true;
                    return true;
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"{callerClassName}:{callerMethodName} [{contextId} {jsonPropertyName} not found]");
            }


            return false;
        }

        /// <summary>
        /// Returns the incoming properties that are missing from the current serialized state or
        /// not deep-equal to it; properties found only in the current state are not reported. It
        /// sets delayedSave when a changed property is marked DelayedSave, and sets pendingSave
        /// when anything changed or a save was already pending.
        /// </summary>
        internal List<JProperty> EnumerateChangedProperties(JObject newSettings)
        {
            string callerClassName = new StackTrace()?.GetFrame(1)?.GetMethod()?.DeclaringType?.Name?.Replace("PluginAction", "") ?? string.Empty;
            string callerMethodName = new StackTrace()?.GetFrame(1)?.GetMethod()?.Name ?? string.Empty;

            delayedSave = false;
            // The previous pendingSave is kept so that a save still waiting from an earlier call
            // survives the reset below.
            bool incPendingSave = pendingSave;
            pendingSave = false;

            var changedProps = new List<JProperty>();

            // Get serialized current instance
            var currentSettings = JObject.FromObject(this);

            // JsonIgnore members are absent from FromObject's output, so they never count as
            // current values.
            foreach (var prop in newSettings.Properties())
            {
                if (!currentSettings.TryGetValue(prop.Name, out var currentValue) || !JToken.DeepEquals(currentValue, prop.Value))
                {
                    changedProps.Add(prop);
                }
            }

            foreach (var prop in changedProps)
            {
                // An empty changed value on a property without CanBeEmpty turns delayed save off
                // and ends the loop, whatever order the properties arrive in. With [DelayedSave A,
                // empty B], the flag goes true and then false; with [empty B, A], the loop stops
                // before reaching A.
                if (string.IsNullOrEmpty(prop.Value?.ToString()) && !canBeEmptyJsonNames.Contains(prop.Name))
                {
                    delayedSave = false; break;
                }
                if (delayedSaveJsonNames.Contains(prop.Name))
                {
                    delayedSave = true;
                }
            }

            // Both bools are evaluated, and the result is true if this call found changes or a
            // save was pending before it.
            pendingSave = changedProps.Any() | incPendingSave;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"{callerClassName}:{callerMethodName} [{contextId} {GetChangedPropsLogText(changedProps)}]");

            return changedProps;
        }



        /// <summary>
        /// Lists at most ten names; with 13 changes, it prints the first ten followed by " (+3
        /// more)".
        /// </summary>
        string GetChangedPropsLogText(List<JProperty> changedProps)
        {
            if (changedProps.Count == 0)
                return "No changed properties";

            var names = changedProps.Select(p => p.Name).ToList();
            var shownNames = names.Take(10).ToList();
            string remainder = changedProps.Count > 10 ? $" (+{changedProps.Count - 10} more)" : string.Empty;
            return $"ChangedProps={changedProps.Count} Names=({string.Join(", ", shownNames)}){remainder}, pendingSave={pendingSave}, delayedSave={delayedSave}";
        }
        #endregion

        #region Dynamic content saving and restoring
        /// <summary>
        /// Each call starts a new snapshot, so calling it twice before RestoreDynamicContent
        /// records the already-blanked values. Strings become empty, List&lt;T&gt; properties get a
        /// new empty list, and properties of other types are set to null.
        /// </summary>
        internal void SaveDynamicContent()
        {
            savedItems.Clear();
            var dynamicProperties = this.GetType().GetProperties().Where(prop => System.Attribute.IsDefined(prop, typeof(DoNotSaveAttribute)));

            foreach (var property in dynamicProperties)
            {
                // The value is recorded before the property is cleared, so if clearing throws, the
                // saved value is still restored later.
                try
                {
                    // Save the current value
                    savedItems.Add(new SavedItem
                    {
                        Item = property.GetValue(this),
                        Name = property.Name
                    });

                    // Clear the property based on its type
                    if (property.PropertyType == typeof(string))
                    {
                        property.SetValue(this, string.Empty);
                    }
                    else if (property.PropertyType.IsGenericType &&
                             property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        // For generic collections, try to instantiate or clear them
                        var itemType = property.PropertyType.GetGenericArguments()[0];
                        var genericList = Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                        property.SetValue(this, genericList);
                    }
                    else
                    {
                        // For other types, set to null
                        property.SetValue(this, null);
                    }
                }
                catch
                {
                    // Ignore any exception; dynamic content thingies only to save file space
                }
            }
        }

        /// <summary>
        /// Puts each saved value back by property name, then empties the snapshot and clears
        /// pendingSave, so each call pairs with one earlier SaveDynamicContent.
        /// </summary>
        internal void RestoreDynamicContent()
        {
            var type = this.GetType();

            foreach (var savedItem in savedItems)
            {
                var property = type.GetProperty(savedItem.Name);
                property.SetValue(this, savedItem.Item);
            }
            savedItems.Clear();
            pendingSave = false;
        }
        #endregion

    }

    /// <summary>
    /// Holds one property's name and the value captured for a later restore.
    /// </summary>
    internal class SavedItem
    {
        public object Item { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Marks properties that are blanked before a save and put back afterwards.
    /// </summary>
    public class DoNotSaveAttribute : Attribute { }
    /// <summary>
    /// Marks properties whose change lets EnumerateChangedProperties set delayedSave.
    /// </summary>
    public class DelayedSaveAttribute : Attribute { }

    /// <summary>
    /// Static form of the save and restore pair for any settings object; the caller keeps the
    /// returned list and passes it back to restore.
    /// </summary>
    internal class ContentSaver
    {
        internal static List<SavedItem> SaveDynamicContent(Type t, object settings)
        {
            var dynamicProperties = t.GetProperties().Where(prop => System.Attribute.IsDefined(prop, typeof(DoNotSaveAttribute)));
            List<SavedItem> savedItems = new();
            foreach (var property in dynamicProperties)
            {
                savedItems.Add(new SavedItem { Item = property.GetValue(settings), Name = property.Name });
                // Unlike the instance method, every marked property is set to null, strings and
                // lists included.
                property.SetValue(settings, null);
            }

            return savedItems;
        }

        internal static void RestoreDynamicContent(Type t, object settings, List<SavedItem> SavedItems)
        {
            foreach (var savedItem in SavedItems)
            {
                var property = t.GetProperty(savedItem.Name);
                property.SetValue(settings, savedItem.Item);
            }
            // The caller's list is emptied, so the same list cannot restore values a second time.
            SavedItems.Clear();
        }
    }
}
