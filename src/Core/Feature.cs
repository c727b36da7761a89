/*
 * Supports three separate pieces of the mod. HammerBridge reaches an optional building add-on's
 * selection API by reflection. KeyBinding keeps every configured shortcut in one shared list, so a
 * plain key gives way to a modifier shortcut on the same key. SafePatcher applies the Harmony
 * patch classes, core classes first, then each [Feature] group, and scans their code for game
 * members that no longer resolve. It then wraps every patched game method in a finalizer that
 * turns off the feature whose code hits a missing member at runtime. PatchAll must run before IsOn
 * reports anything, since ModEnabled starts false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace BetterHoe.Core
{
    /// <summary>
    /// SafePatcher groups patch classes by this Name. A patch class without the attribute counts as
    /// core, and a failure in core code turns the whole mod off.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    // Optional support for BetterHammer without taking it as a dependency.
    internal static class HammerBridge
    {
        /// <summary>
        /// Key into BepInEx's loaded-plugin table. Find uses it to locate the other add-on's
        /// assembly.
        /// </summary>
        internal const string BetterHammerGuid = "norvedor.betterhammer";
        private const string ApiType = "BetterHammer.Api.BetterHammerApi";

        // The API is looked up by name once; whatever is missing leaves the
        // bridge behaving as if BetterHammer were not there.
        private static bool _looked;
        /// <summary>
        /// Set only when all three selection methods were found. Its presence is the whole test for
        /// Available.
        /// </summary>
        private static Func<List<Piece>> _selection;
        private static Func<Piece, bool> _isSelected;
        private static Action _showSelection;
        /// <summary>
        /// Resolved on its own, so grid snapping can work even when the selection methods are
        /// missing.
        /// </summary>
        private static Func<float> _gridSnap;

        private static bool Available
        {
            // Find assigns _selection last, after _isSelected and _showSelection. A non-null
            // _selection therefore guarantees the other two are set as well.
            get { Find(); return _selection != null; }
        }

        /// <summary>
        /// When the API is absent this returns a fresh empty list, not null.
        /// </summary>
        internal static List<Piece> Selection()
            => Available ? _selection() : new List<Piece>();

        /// <summary>
        /// A null piece gives false without calling into the other add-on.
        /// </summary>
        internal static bool IsSelected(Piece piece)
            => piece != null && Available && _isSelected(piece);

        internal static float? GridSnapDistance()
        {
            Find();
            // Null when the add-on or its GridSnapDistance method is absent.
            return _gridSnap?.Invoke();
        }

        internal static void ShowSelection()
        {
            if (Available)
            {
                _showSelection();
            }
        }

        private static void Find()
        {
            if (_looked)
            {
                return;
            }
            // Set before any lookup, so a failed or partial lookup is never retried. That includes
            // CreateDelegate throwing on a signature that doesn't match.
            _looked = true;
            if (!Chainloader.PluginInfos.TryGetValue(BetterHammerGuid, out var info) || info.Instance == null)
            {
                return;
            }
            // An unknown type name gives null, and the ?. calls below then leave every method
            // null.
            var api = info.Instance.GetType().Assembly.GetType(ApiType);
            var snap = api?.GetMethod("GridSnapDistance", BindingFlags.Public | BindingFlags.Static);
            if (snap != null)
            {
                _gridSnap = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), snap);
            }
            var selection = api?.GetMethod("Selection", BindingFlags.Public | BindingFlags.Static);
            var isSelected = api?.GetMethod("IsSelected", BindingFlags.Public | BindingFlags.Static);
            var show = api?.GetMethod("ShowSelection", BindingFlags.Public | BindingFlags.Static);
            // Grid snapping may already be set at this point. Only the selection delegates stay
            // null.
            if (selection == null || isSelected == null || show == null)
            {
                Jotunn.Logger.LogInfo("BetterHammer is installed without the API for its selection; update BetterHammer to mark the ground under selected pieces.");
                return;
            }
            _isSelected = (Func<Piece, bool>)Delegate.CreateDelegate(typeof(Func<Piece, bool>), isSelected);
            _showSelection = (Action)Delegate.CreateDelegate(typeof(Action), show);
            _selection = (Func<List<Piece>>)Delegate.CreateDelegate(typeof(Func<List<Piece>>), selection);
        }
    }

    /// <summary>
    /// The modifier a shortcut wants held, on either side. Kept in the config by name.
    /// </summary>
    internal enum KeyModifier { None, Shift, Ctrl, Alt }

    // A configurable key with an optional Shift, Ctrl or Alt modifier.
    internal sealed class KeyBinding
    {
        private readonly ConfigEntry<KeyModifier> _modifier;
        /// <summary>
        /// Every binding ever bound, never removed. Accepts and AnyComboDown scan it.
        /// </summary>
        private static readonly List<KeyBinding> All = new List<KeyBinding>();

        private KeyBinding(ConfigEntry<KeyCode> key, ConfigEntry<KeyModifier> modifier)
        {
            KeyEntry = key;
            _modifier = modifier;
        }

        internal ConfigEntry<KeyCode> KeyEntry { get; }
        internal KeyCode Key => KeyEntry.Value;
        internal KeyModifier Modifier => _modifier.Value;

        // Binds a key and a modifier. Settings saved before the modifier was
        // separated come back through the orphan that copies them over.
        internal static KeyBinding Bind(ConfigFile config, string section, string name, KeyCode key, KeyModifier modifier, string description)
        {
            string modifierName = name + " Modifier";
            // Must run before config.Bind, because Bind takes its value from the orphaned entry.
            // For example, an older saved value of "N + LeftShift" becomes "N" for the key and
            // "Shift" for the new modifier entry.
            MoveOldShortcut(config,
                new ConfigDefinition(section, name),
                new ConfigDefinition(section, modifierName));
            var binding = new KeyBinding(
                config.Bind(section, name, key, description),
                config.Bind(section, modifierName, modifier,
                    "Held with the " + name + " key: Shift, Ctrl or Alt (either side), or None for the key on its own."));
            All.Add(binding);
            return binding;
        }

        /// <summary>
        /// KeyCode.None means unbound and never fires.
        /// </summary>
        internal bool IsDown() => Key != KeyCode.None && UnityInput.Current.GetKeyDown(Key) && Accepts();

        internal bool IsHeld() => Key != KeyCode.None && UnityInput.Current.GetKey(Key) && Accepts();

        // A shortcut without a modifier only takes the key when no modifier
        // shortcut on the same key has its modifier held.
        internal bool Accepts()
        {
            // For example, take a plain N binding and a Shift+N binding. With Shift held and N
            // pressed, Shift+N accepts, and the plain N binding finds the other's modifier held on
            // its key and refuses. Without Shift, Shift+N fails here and the plain N binding
            // accepts.
            if (!ModifierHeld(Modifier))
            {
                return false;
            }
            if (Modifier != KeyModifier.None)
            {
                return true;
            }
            // Only bindings on the same key matter. A plain binding still accepts while a modifier
            // is held for a shortcut on some other key.
            foreach (var other in All)
            {
                if (!ReferenceEquals(other, this) && other.Modifier != KeyModifier.None && other.Key == Key && ModifierHeld(other.Modifier))
                {
                    return false;
                }
            }
            return true;
        }

        // Whether any shortcut with a modifier is pressed now.
        internal static bool AnyComboDown()
        {
            foreach (var binding in All)
            {
                // Goes through IsDown, so a combo only counts when its key is bound and it passes
                // Accepts.
                if (binding.Modifier != KeyModifier.None && binding.IsDown())
                {
                    return true;
                }
            }
            return false;
        }

        internal string[] HintKeys()
        {
            string key = KeyName(Key);
            switch (Modifier)
            {
                // The hint always shows the left-hand modifier key, although either side is
                // accepted.
                case KeyModifier.Shift: return new[] { "Left Shift", key };
                case KeyModifier.Ctrl:  return new[] { "Left Ctrl", key };
                case KeyModifier.Alt:   return new[] { "Left Alt", key };
                default:                return new[] { key };
            }
        }

        public override string ToString()
        {
            string key = KeyName(Key);
            // For example, Shift with N gives "Shift + N", while a binding with no modifier gives
            // just "N".
            return Modifier == KeyModifier.None ? key : Modifier + " + " + key;
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                // Mouse buttons are shown counting from 1, so Mouse0 reads "Mouse 1".
                case KeyCode.Mouse0: return "Mouse 1";
                case KeyCode.Mouse1: return "Mouse 2";
                case KeyCode.Mouse2: return "Mouse 3";
                default: return key.ToString();
            }
        }

        private static bool ModifierHeld(KeyModifier modifier)
        {
            switch (modifier)
            {
                case KeyModifier.Shift:
                    return UnityInput.Current.GetKey(KeyCode.LeftShift) || UnityInput.Current.GetKey(KeyCode.RightShift);
                case KeyModifier.Ctrl:
                    return UnityInput.Current.GetKey(KeyCode.LeftControl) || UnityInput.Current.GetKey(KeyCode.RightControl);
                case KeyModifier.Alt:
                    return UnityInput.Current.GetKey(KeyCode.LeftAlt) || UnityInput.Current.GetKey(KeyCode.RightAlt);
                // KeyModifier.None counts as held, so a binding without a modifier passes this
                // check.
                default:
                    return true;
            }
        }

        private static void MoveOldShortcut(ConfigFile config, ConfigDefinition keyDefinition, ConfigDefinition modifierDefinition)
        {
            // OrphanedEntries holds values read from the file that no setting has bound yet. It is
            // reached by reflection, and a missing property makes the migration a no-op.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                as Dictionary<ConfigDefinition, string>;
            // A value that already parses as a plain KeyCode, in any case as the config file reads
            // it, is in the current format and is left alone.
            if (orphaned == null || !orphaned.TryGetValue(keyDefinition, out string serialized) || Enum.TryParse(serialized, true, out KeyCode _))
            {
                return;
            }
            var shortcut = KeyboardShortcut.Deserialize(serialized);
            orphaned[keyDefinition] = shortcut.MainKey.ToString();
            var modifier = KeyModifier.None;
            // When several modifiers were saved, the last recognised one in the list wins. Keys
            // other than Ctrl, Shift and Alt are ignored.
            foreach (var held in shortcut.Modifiers)
            {
                switch (held)
                {
                    case KeyCode.LeftControl:
                    case KeyCode.RightControl:
                        modifier = KeyModifier.Ctrl;
                        break;
                    case KeyCode.LeftShift:
                    case KeyCode.RightShift:
                        modifier = KeyModifier.Shift;
                        break;
                    case KeyCode.LeftAlt:
                    case KeyCode.RightAlt:
                        modifier = KeyModifier.Alt;
                        break;
                }
            }
            // An existing modifier entry in the file is kept rather than overwritten by the
            // migrated value.
            if (!orphaned.ContainsKey(modifierDefinition))
            {
                orphaned[modifierDefinition] = modifier.ToString();
            }
        }
    }

    internal static class Keys
    {
        // A modifier on either side.
        public static bool Ctrl => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        public static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        public static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        /// <summary>
        /// True when Ctrl, Shift or Alt is held on either side.
        /// </summary>
        public static bool AnyModifier => Ctrl || Shift || Alt;
    }

    // Patches are applied feature by feature. A feature whose patches don't
    // apply, or whose code later hits a game member that no longer exists,
    // turns off while every other one keeps working, and the log says which.
    // A problem in the patches that belong to no feature turns the whole mod
    // off instead.
    internal static class SafePatcher
    {
        private static readonly Assembly OurAssembly = typeof(SafePatcher).Assembly;
        /// <summary>
        /// Resolved once. It is used both to add the finalizer and to recognise that finalizer
        /// among a method's patches.
        /// </summary>
        private static readonly MethodInfo GuardMethod = AccessTools.Method(typeof(SafePatcher), nameof(Guard));

        private static Harmony _harmony;
        private static ManualLogSource _log;

        // Every type with [HarmonyPatch] recorded with its feature: the
        // feature's name, or null for the patches that keep the mod running.
        private static readonly Dictionary<Type, string> Owners = new Dictionary<Type, string>();
        /// <summary>
        /// Feature name to its patch classes, in the order they were found. A name appears only if
        /// at least one class carries it.
        /// </summary>
        private static readonly Dictionary<string, List<Type>> Features = new Dictionary<string, List<Type>>();
        /// <summary>
        /// Holds names turned off by the config, by a failed patch or by Guard at runtime. It is
        /// never cleared.
        /// </summary>
        private static readonly HashSet<string> Off = new HashSet<string>();

        /// <summary>
        /// Becomes true only after every core patch class applied. TurnModOff sets it back to
        /// false.
        /// </summary>
        public static bool ModEnabled { get; private set; }

        public static bool IsOn(string feature)
            => ModEnabled && Features.ContainsKey(feature) && !Off.Contains(feature);

        // For testing, turning features off: DisabledFeatures holds the
        // names, comma separated, in Debug in the config file.
        private const string DebugSection = "Debug";
        private const string DisabledFeaturesKey = "DisabledFeatures";

        public static bool PatchAll(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;

            var core = new List<Type>();
            foreach (var type in AccessTools.GetTypesFromAssembly(OurAssembly))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }
                var attribute = type.GetCustomAttribute<FeatureAttribute>();
                Owners[type] = attribute?.Name;
                if (attribute == null)
                {
                    core.Add(type);
                }
                else if (Features.TryGetValue(attribute.Name, out var members))
                {
                    members.Add(type);
                }
                else
                {
                    Features[attribute.Name] = new List<Type> { type };
                }
            }
            // Read after the scan, because the config description lists the feature names found
            // there.
            var disabled = ReadDisabledFeatures(config);

            // Core classes go first. The first failure unpatches everything and returns false
            // before any feature is tried.
            foreach (var type in core)
            {
                if (!TryPatch(type, out var problem))
                {
                    TurnModOff(type.Name + " couldn't be patched (" + problem + ")");
                    return false;
                }
            }
            // Set before the features are patched. A feature failure from here on only adds to
            // Off.
            ModEnabled = true;

            foreach (var feature in Features)
            {
                if (disabled.Contains(feature.Key))
                {
                    Off.Add(feature.Key);
                    _log.LogInfo("Feature \"" + feature.Key + "\" is off: turned off in the config.");
                    continue;
                }
                foreach (var type in feature.Value)
                {
                    if (!TryPatch(type, out var problem))
                    {
                        Off.Add(feature.Key);
                        // Removes the whole feature, including classes that already applied. The
                        // break then skips its remaining classes.
                        Unpatch(feature.Value);
                        _log.LogError("Feature \"" + feature.Key + "\" is off: " + type.Name
                            + " couldn't be patched (" + problem + "). The game may have changed; the rest of the mod still works.");
                        break;
                    }
                }
            }
            // Guards go on last, so they wrap only the methods that stayed patched after the
            // failures above.
            AddGuards();
            return true;
        }

        private static HashSet<string> ReadDisabledFeatures(ConfigFile config)
        {
            var disabled = new HashSet<string>();
            // With no features, the Debug entry is never bound or written to the config.
            if (Features.Count == 0)
            {
                return disabled;
            }
            string names = string.Join(", ", Features.Keys);
            string list = config.Bind(DebugSection, DisabledFeaturesKey, "",
                "For testing: features to turn off, separated by commas. Leave empty to play normally. Features: " + names + ".").Value;
            foreach (var entry in list.Split(','))
            {
                string name = entry.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // Matching ignores case, and the set stores the feature's own spelling. For
                // example, "Alpha, , beta" with features Alpha and Beta turns both off, and the
                // empty entry is skipped.
                string key = Features.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (key != null)
                {
                    disabled.Add(key);
                }
                else
                {
                    _log.LogWarning("DisabledFeatures: there is no feature called \"" + name + "\". Features: " + names + ".");
                }
            }
            return disabled;
        }

        private static bool TryPatch(Type type, out string reason)
        {
            try
            {
                // Patch returns the methods it patched. A null result or an empty list skips the
                // member scan.
                if (_harmony.CreateClassProcessor(type).Patch()?.Count > 0)
                {
                    reason = FindMissingMember(type);
                    if (reason != null)
                    {
                        // A missing member undoes this class at once, so no half-checked patch
                        // stays on.
                        Unpatch(new List<Type> { type });
                        return false;
                    }
                }
                reason = null;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from Harmony becomes the reason, reduced to its innermost type and
                // the first line of its message.
                reason = Describe(exception);
                return false;
            }
        }

        // Walks everything the patch class and its nested types can reach in
        // this assembly and resolves each member their bodies use, so a game
        // member that no longer exists shows up at patching time. Bodies that
        // were read once are remembered.
        private static string FindMissingMember(Type type)
        {
            var stack = new Stack<MethodBase>();
            // Outermost(t) == type also matches the class itself, so the stack starts with the
            // methods and constructors of the class and of every type nested in it.
            foreach (var nested in AccessTools.GetTypesFromAssembly(OurAssembly).Where(t => Outermost(t) == type))
            {
                foreach (var method in nested.GetMethods(AccessTools.allDeclared))
                {
                    stack.Push(method);
                }
                foreach (var constructor in nested.GetConstructors(AccessTools.allDeclared))
                {
                    stack.Push(constructor);
                }
            }
            var checkedMethods = new HashSet<MethodBase>();
            while (stack.Count > 0)
            {
                var method = stack.Pop();
                // The visited set stops cycles between methods that call each other.
                if (!checkedMethods.Add(method))
                {
                    continue;
                }
                if (!Callees.TryGetValue(method, out var callees))
                {
                    callees = ReadCallees(method, out string unreadable);
                    // The first unresolvable member ends the scan. The failing method is not
                    // cached, so a later scan reads it again.
                    if (unreadable != null)
                    {
                        return method.DeclaringType?.Name + "." + method.Name + " uses something the game no longer has (" + unreadable + ")";
                    }
                    Callees[method] = callees;
                }
                foreach (var callee in callees)
                {
                    stack.Push(callee);
                }
            }
            return null;
        }

        /// <summary>
        /// Shared by every scan, so a helper reached from several patch classes is read only once.
        /// Only bodies that read without error are stored.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<MethodBase>> Callees = new Dictionary<MethodBase, List<MethodBase>>();

        private static List<MethodBase> ReadCallees(MethodBase method, out string reason)
        {
            reason = null;
            var callees = new List<MethodBase>();
            // Abstract methods and methods without a body give no callees.
            byte[] il = method.IsAbstract ? null : method.GetMethodBody()?.GetILAsByteArray();
            if (il == null)
            {
                return callees;
            }
            // the generic arguments of the declaring type and of the method,
            // for resolving the tokens in the body
            var type = method.DeclaringType;
            var typeArguments = type != null && type.IsGenericType ? type.GetGenericArguments() : null;
            var methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
            try
            {
                foreach (int token in MemberTokens(il))
                {
                    // ResolveMember throws when a referenced member or type can't be found. The
                    // catch below turns that into the reason. Members outside this assembly are
                    // resolved only to check that they exist, and are never walked into.
                    var member = method.Module.ResolveMember(token, typeArguments, methodArguments);
                    // Only methods of this assembly are followed further.
                    if (member is MethodBase callee && callee.DeclaringType?.Assembly == OurAssembly)
                    {
                        // A generic method instantiation is replaced by its definition, so the
                        // visited set and the cache hold one entry per method.
                        callees.Add(callee is MethodInfo m && callee.IsGenericMethod ? m.GetGenericMethodDefinition() : callee);
                    }
                    // the static constructor of any of our types the body touches
                    var owner = (member as Type) ?? member.DeclaringType;
                    // For example, reading a static field of one of this assembly's classes adds
                    // that class's static constructor, so code that runs only from it is also
                    // checked.
                    if (owner?.Assembly == OurAssembly && owner.TypeInitializer != null)
                    {
                        callees.Add(owner.TypeInitializer);
                    }
                }
            }
            catch (Exception exception)
            {
                reason = Describe(exception);
                return null;
            }
            return callees;
        }

        // Walks the method body the way the runtime reads it: an instruction
        // or its operand can never be taken for the other.
        private static IEnumerable<int> MemberTokens(byte[] il)
        {
            int position = 0;
            while (position < il.Length)
            {
                short value = il[position++];
                if (value == 0xFE)
                {
                    // A leading 0xFE byte marks a two-byte opcode. It is combined with the next
                    // byte into the value that OpCode.Value holds.
                    value = (short)(0xFE00 | il[position++]);
                }
                var code = OpCodesByValue[value];
                switch (code.OperandType)
                {
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // Only these four operand kinds name a field, method or type, so only
                        // their tokens are yielded.
                        yield return BitConverter.ToInt32(il, position);
                        position += 4;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        position += 1;
                        break;
                    case OperandType.InlineVar:
                        position += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        position += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch stores a count and then one four-byte offset per target. Three
                        // targets, for example, skip 4 + 3 * 4 = 16 bytes.
                        position += 4 + BitConverter.ToInt32(il, position) * 4;
                        break;
                    case OperandType.InlineNone:
                        break;
                    default:
                        // The remaining operands are four bytes. That includes string and
                        // signature tokens, which are skipped because they aren't members.
                        position += 4;
                        break;
                }
            }
        }

        /// <summary>
        /// Built from every public static field of OpCodes and keyed by the same value MemberTokens
        /// computes.
        /// </summary>
        private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(code => code.Value, code => code);

        private static void Unpatch(List<Type> types)
        {
            // Takes a snapshot with ToList, since unpatching changes the collections being walked.
            foreach (var original in _harmony.GetPatchedMethods().ToList())
            {
                foreach (var patch in OurPatches(original).ToList())
                {
                    // A patch is matched by its outermost type, so patches declared in nested
                    // types go with their class.
                    if (types.Contains(Outermost(patch.DeclaringType)))
                    {
                        _harmony.Unpatch(original, patch);
                    }
                }
                // When only the Guard finalizer would be left, it is removed too and the game
                // method runs unwrapped.
                if (OurPatches(original).All(patch => patch == GuardMethod))
                {
                    _harmony.Unpatch(original, GuardMethod);
                }
            }
        }

        private static IEnumerable<MethodInfo> OurPatches(MethodBase original)
        {
            var info = Harmony.GetPatchInfo(original);
            return info == null ? Array.Empty<MethodInfo>()
                : info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Where(patch => patch.owner == _harmony.Id)
                    .Select(patch => patch.PatchMethod);
        }

        private static void AddGuards()
        {
            foreach (var original in _harmony.GetPatchedMethods().ToList())
            {
                // Such methods get no finalizer.
                if (WrappedByJotunn(original))
                {
                    continue;
                }
                try
                {
                    _harmony.Patch(original, finalizer: new HarmonyMethod(GuardMethod));
                }
                catch (Exception exception)
                {
                    // A method that can't be guarded keeps its patches. Only the warning records
                    // it.
                    _log.LogWarning("Couldn't guard " + original.DeclaringType?.Name + "." + original.Name
                        + " (" + Describe(exception) + "); a game update that breaks it will show up as errors instead.");
                }
            }
        }

        // Game methods that Jotunn hooks itself get no guard.
        private static bool WrappedByJotunn(MethodBase method)
        {
            return method.DeclaringType == typeof(ObjectDB)
                && (method.Name == "Awake" || method.Name == "CopyOtherDB" || method.Name == "UpdateRegisters")
                || method.DeclaringType == typeof(ZNetScene) && method.Name == "Awake";
        }

        // Finalizer on every patched game method. Only an exception for a member
        // or type that no longer exists is handled: the feature whose code failed
        // turns off and the exception is swallowed. Everything else passes on.
        private static Exception Guard(Exception __exception, MethodBase __originalMethod)
        {
            // After the mod is off, every exception passes through unchanged.
            if (!ModEnabled)
            {
                return __exception;
            }
            // Unwrapping first means a missing member buried inside a wrapping exception is still
            // recognised.
            var innermost = Innermost(__exception);
            if (!(innermost is MissingMemberException || innermost is TypeLoadException))
            {
                return __exception;
            }
            var owners = FindOwners(__exception, __originalMethod, out bool core);
            if (core)
            {
                TurnModOff(Describe(__exception));
                // Returning null swallows the exception, while returning __exception passes it on.
                return null;
            }
            if (owners.Count == 0)
            {
                // An exception that can't be tied to any feature passes on unchanged.
                return __exception;
            }
            foreach (string feature in owners)
            {
                // Off.Add succeeds only the first time. A feature that fails in several calls is
                // therefore logged and unpatched once.
                if (Off.Add(feature))
                {
                    _log.LogError("Feature \"" + feature + "\" is off: " + Describe(__exception)
                        + ". The game may have changed; the rest of the mod still works.");
                    // The list is captured here, before the deferred call runs.
                    var types = Features[feature];
                    // the unpatch waits until the current call has finished
                    BepInEx.ThreadingHelper.Instance.StartSyncInvoke(() => Unpatch(types));
                }
            }
            return null;
        }

        // The first of our patch types on the stack decides the owner. When our
        // code is on the stack but none of it is a patch type, the patches on
        // the original method are blamed.
        private static HashSet<string> FindOwners(Exception exception, MethodBase original, out bool core)
        {
            var owners = new HashSet<string>();
            core = false;
            bool ownCode = false;
            // Frames run from the throwing method outward. For example, an exception thrown in a
            // helper class, called from feature F's patch class, skips the helper's frame because
            // Owners doesn't list it, and F's frame then decides.
            foreach (var frame in new StackTrace(exception, false).GetFrames() ?? Array.Empty<StackFrame>())
            {
                var type = Outermost(frame.GetMethod()?.DeclaringType);
                if (type == null || type.Assembly != OurAssembly)
                {
                    continue;
                }
                ownCode = true;
                if (Owners.TryGetValue(type, out string feature))
                {
                    core = feature == null;
                    if (!core)
                    {
                        owners.Add(feature);
                    }
                    // Returns at the first listed patch type, so outer frames are never
                    // considered.
                    return owners;
                }
            }
            if (!ownCode)
            {
                // With no frame from this assembly the failure is the game's own, and the empty
                // set lets Guard pass it on.
                return owners;
            }
            // Every feature patching the original is blamed. A core patch among them sets core,
            // which Guard checks before the owners.
            foreach (var patch in OurPatches(original))
            {
                if (patch != GuardMethod && Owners.TryGetValue(Outermost(patch.DeclaringType), out string feature))
                {
                    if (feature == null)
                    {
                        core = true;
                    }
                    else
                    {
                        owners.Add(feature);
                    }
                }
            }
            return owners;
        }

        // Once the mod has been running, the unpatch waits until the current
        // call has finished.
        private static void TurnModOff(string reason)
        {
            bool wasEnabled = ModEnabled;
            // Turning ModEnabled off makes IsOn false for every feature and makes Guard pass
            // exceptions through, even before the unpatch runs.
            ModEnabled = false;
            _log.LogError("The mod is off: " + reason + ". The game may have changed; wait for an update of this mod.");
            if (wasEnabled)
            {
                BepInEx.ThreadingHelper.Instance.StartSyncInvoke(_harmony.UnpatchSelf);
            }
            else
            {
                // During PatchAll nothing has run through the patches yet, so they are removed at
                // once.
                _harmony.UnpatchSelf();
            }
        }

        private static Type Outermost(Type type)
        {
            // Null in gives null out. A top-level type is returned as it is.
            while (type?.DeclaringType != null)
            {
                type = type.DeclaringType;
            }
            return type;
        }

        private static Exception Innermost(Exception exception)
        {
            // Follows InnerException to the end of the chain. A null exception returns null.
            while (exception?.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }

        private static string Describe(Exception exception)
        {
            exception = Innermost(exception);
            // Keeps only the first line of the message, so each log entry stays on one line.
            var message = exception.Message.Split('\n')[0].Trim();
            return exception.GetType().Name + ": " + message;
        }
    }
}
