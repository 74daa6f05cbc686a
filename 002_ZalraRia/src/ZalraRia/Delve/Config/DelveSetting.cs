using System;
using System.Collections.Generic;

namespace ZalraRia.Delve.Config
{
    /// <summary>One row in the settings catalogue: a typed value with its section, key, default, and range.</summary>
    public abstract class DelveSetting
    {
        static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();

        private protected DelveSetting(string section, string key, SettingScope scope, string description,
            IReadOnlyList<string> choices, bool hidden)
        {
            // Surrounding whitespace is refused rather than trimmed, so the Id built from section
            // and key always matches the stored text exactly.
            if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
                throw new ArgumentException("Expected a trimmed section name.", nameof(section));
            if (string.IsNullOrWhiteSpace(key) || key.Trim() != key) throw new ArgumentException("Expected a trimmed key.", nameof(key));
            if (!Enum.IsDefined(typeof(SettingScope), scope)) throw new ArgumentException("Unknown scope.", nameof(scope));
            if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Expected a description.", nameof(description));
            // A cheat stays visible so that it can always be reviewed.
            if (hidden && scope == SettingScope.Cheat)
                throw new ArgumentException($"{section}.{key}: a cheat cannot be hidden; cheats stay visible for review.",
                    nameof(hidden));
            Section = section;
            Key = key;
            Scope = scope;
            Description = description;
            // A missing list becomes the shared empty array, so Choices is never null and a number
            // or text setting simply offers nothing.
            Choices = choices ?? NoChoices;
            Hidden = hidden;
        }

        public string Section { get; }
        public string Key { get; }
        public string Id => Section + "." + Key;
        public SettingScope Scope { get; }
        public string Description { get; }
        /// <summary>The closed set a menu offers, or none for a number or a piece of text.</summary>
        public IReadOnlyList<string> Choices { get; }
        /// <summary>Not for display; the setting still exists and its value is still normalized.</summary>
        public bool Hidden { get; }

        public abstract Type ValueType { get; }
        public abstract object DefaultValue { get; }
        /// <summary>The value when a cheat is off; absent for anything that is not a cheat.</summary>
        public abstract object SafeValue { get; }
        public abstract object Minimum { get; }
        public abstract object Maximum { get; }

        /// <summary>Clamps a raw value to the rule and returns it; a value of the wrong type takes the default.</summary>
        public abstract object NormalizeBoxed(object value);

        public override string ToString() => Id + " (" + Scope + (Hidden ? ", hidden" : "") + ")";

        public static DelveSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope,
            string description, bool? safe = null, bool hidden = false) =>
            new DelveSetting<bool>(section, key, scope, description, defaultValue, safe, null, v => v, hidden: hidden);

        public static DelveSetting<int> Integer(string section, string key, int defaultValue, int min, int max,
            SettingScope scope, string description)
        {
            // Equal bounds are allowed and pin the value to that single number.
            if (min > max) throw new ArgumentException("Minimum above maximum.", nameof(min));
            return new DelveSetting<int>(section, key, scope, description, defaultValue, null, (min, max),
                v => Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>A real number kept inside its range; a value that is not a number takes the default, not the minimum.</summary>
        public static DelveSetting<float> Number(string section, string key, float defaultValue, float min, float max,
            SettingScope scope, string description)
        {
            // Written as !(min <= max) so that a NaN bound fails the check as well, since every
            // comparison with NaN is false.
            if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max))
                throw new ArgumentException("Expected a finite range.", nameof(min));
            return new DelveSetting<float>(section, key, scope, description, defaultValue, null, (min, max),
                v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>A closed set; anything outside it takes the default.</summary>
        public static DelveSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope,
            string description) where TEnum : struct, Enum =>
            new DelveSetting<TEnum>(section, key, scope, description, defaultValue, null, null,
                v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue,
                Enum.GetNames(typeof(TEnum)));

        /// <summary>Text kept to the given rule; the default must already satisfy it.</summary>
        public static DelveSetting<string> Text(string section, string key, string defaultValue, SettingScope scope,
            string description, Func<string, string> normalize, bool hidden = false) =>
            new DelveSetting<string>(section, key, scope, description, defaultValue, null, null,
                normalize ?? throw new ArgumentNullException(nameof(normalize)), hidden: hidden);
    }

    /// <summary>A setting with its value type, its default, and its rule known.</summary>
    public sealed class DelveSetting<T> : DelveSetting
    {
        readonly Func<T, T> normalize;
        readonly bool hasSafe;
        readonly (T Min, T Max)? range;

        internal DelveSetting(string section, string key, SettingScope scope, string description, T defaultValue,
            object safe, (T Min, T Max)? range, Func<T, T> normalize,
            IReadOnlyList<string> choices = null, bool hidden = false)
            : base(section, key, scope, description, choices, hidden)
        {
            this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
            this.range = range;
            // Every rule must leave its own default unchanged, so a reset can never produce a
            // value the rule would then rewrite; with a range of 0 to 10, a default of 12 is
            // refused here rather than silently stored as 10.
            if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
                throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
            Default = defaultValue;
            if (scope == SettingScope.Cheat)
            {
                // The cast below would throw InvalidCastException for a safe value of the wrong
                // type; only Toggle passes one, as a bool.
                if (safe == null) throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
                // A cheat defaults to its safe value, so resetting means playing without it.
                if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe))
                    throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
                // Stored only after the default has been checked against it, so for a cheat
                // Default and Safe are always equal.
                Safe = (T)safe;
                hasSafe = true;
            }
            else
            {
                if (safe != null) throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
                // Non-cheats reuse the default internally, but SafeValue still reports null for
                // them through hasSafe.
                Safe = defaultValue;
            }
        }

        public T Default { get; }
        public T Safe { get; }
        public T Normalize(T value) => normalize(value);

        public override Type ValueType => typeof(T);
        public override object DefaultValue => Default;
        /// <summary>
        /// Null here is how a caller tells a non-cheat apart; a cheat's safe value of false is
        /// still returned boxed, not as null.
        /// </summary>
        public override object SafeValue => hasSafe ? (object)Safe : null;
        public override object Minimum => range.HasValue ? (object)range.Value.Min : null;
        public override object Maximum => range.HasValue ? (object)range.Value.Max : null;
        /// <summary>
        /// A boxed value of another type, including null, falls back to the default instead of
        /// being converted, so an int 3 given to a float setting yields the default, not 3.0.
        /// </summary>
        public override object NormalizeBoxed(object value) => value is T t ? Normalize(t) : Default;
    }

    /// <summary>The four settings every kind carries, plus two optional ones that only some kinds have.</summary>
    public sealed class KindSettings
    {
        internal KindSettings(Engine.DelveKind kind, DelveSetting<bool> enabled, DelveSetting<Engine.ClockKind> clock,
            DelveSetting<float> delay, DelveSetting<bool> dryRun,
            DelveSetting<float> visitRadius = null, DelveSetting<float> buildClearance = null)
        {
            Kind = kind;
            Enabled = enabled;
            Clock = clock;
            Delay = delay;
            DryRun = dryRun;
            VisitRadius = visitRadius;
            BuildClearance = buildClearance;
        }

        public Engine.DelveKind Kind { get; }
        public DelveSetting<bool> Enabled { get; }
        public DelveSetting<Engine.ClockKind> Clock { get; }
        public DelveSetting<float> Delay { get; }
        public DelveSetting<bool> DryRun { get; }
        /// <summary>Optional; null for a kind that does not carry it.</summary>
        public DelveSetting<float> VisitRadius { get; }
        /// <summary>Optional; null for a kind that does not carry it.</summary>
        public DelveSetting<float> BuildClearance { get; }

        /// <summary>Every setting this kind owns, in the order a settings screen draws them.</summary>
        public IEnumerable<DelveSetting> Entries()
        {
            yield return Enabled;
            yield return Clock;
            yield return Delay;
            yield return DryRun;
            // The two optional entries come last and are skipped when absent, so the first four
            // keep their positions for every kind.
            if (VisitRadius != null) yield return VisitRadius;
            if (BuildClearance != null) yield return BuildClearance;
        }
    }
}
