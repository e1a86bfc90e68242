/*
 * Groups this assembly's Harmony patch classes by their Feature attribute, patches the mod's own
 * classes first and then each feature in turn. A feature that fails or is listed in
 * DisabledFeatures is marked off and left unpatched, while a failing class of the mod's own turns
 * the whole mod off. After each class patches, its IL is walked through every method of this
 * assembly it reaches, and each referenced member is resolved so a missing one fails at load.
 * Finally Guard goes on as a finalizer; on a missing member or type it finds the owning feature
 * from the stack, marks it off and unpatches it on Unity's thread. PatchAll must run first, since
 * the shared static state is filled there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BondedCompanion.Core;

/// Patches one feature after another, and stops when the game no longer offers
/// what a patch needs.
///
/// Which features a patch belongs to is read from a [Feature] attribute on the
/// patch class. A patch without an attribute belongs to the mod itself, and when
/// one of those can't be patched the mod turns itself off, since without it the
/// rest makes no sense.
///
/// After patching, every member the patch code reaches is resolved, so a member
/// the game no longer has is found at load time instead of later.
///
/// At runtime, a finalizer guards the patched methods that Jotunn doesn't wrap:
/// when one fails because a member or type is missing, the feature behind it is
/// switched off and its patches are taken out again on Unity's thread.
internal static class SafePatcher
{
    const string DebugSection = "Debug";
    const string DisabledFeaturesKey = "DisabledFeatures";

    /// The mod's own patches are all in.
    public static bool ModEnabled { get; private set; }

    /// A feature's patches are in and it is switched off neither in the configuration
    /// nor after a failure since the last start. The mod's own patches are never off:
    /// when one fails, the mod turns off instead.
    public static bool IsOn(string feature)
    {
        // While ModEnabled is false every feature reads as off, as does any name that has no patch
        // classes.
        return ModEnabled && Features.ContainsKey(feature) && !Off.Contains(feature);
    }

    /// The mod doesn't want to load when this returns false: a patch the mod
    /// depends on couldn't be put in, and its patches have been taken out again.
    public static bool PatchAll(Harmony harmony, ConfigFile config, ManualLogSource log)
    {
        // Kept for Guard, Unpatch and TurnModOff, which run later without these arguments.
        _harmony = harmony;
        _log = log;

        var ourPatches = new List<Type>();
        foreach (var type in AccessTools.GetTypesFromAssembly(OurAssembly))
        {
            // Only classes carrying [HarmonyPatch] themselves count; inherited attributes are
            // ignored.
            if (!type.IsDefined(typeof(HarmonyPatch), false))
            {
                continue;
            }
            var owner = type.GetCustomAttribute<FeatureAttribute>()?.Name;
            Owners[type] = owner;
            if (owner == null)
            {
                ourPatches.Add(type);
            }
            else if (Features.TryGetValue(owner, out var group))
            {
                group.Add(type);
            }
            else
            {
                Features[owner] = [type];
            }
        }
        // Read after grouping, because the setting's description lists the feature names and no
        // setting is bound when there are none.
        var disabled = ReadDisabledFeatures(config);

        foreach (var type in ourPatches)
        {
            // The mod's own classes go in before any feature, so a failure here stops with no
            // feature patched; ModEnabled is still false, so TurnModOff unpatches at once.
            if (!TryPatch(type, out var reason))
            {
                TurnModOff($"{type.Name} couldn't be patched ({reason})");
                return false;
            }
        }
        ModEnabled = true;

        foreach (var feature in Features)
        {
            var name = feature.Key;
            var group = feature.Value;
            if (disabled.Contains(name))
            {
                // A feature turned off in the config is never patched, but it still goes into Off
                // so IsOn reports it off.
                Off.Add(name);
                _log.LogInfo($"Feature \"{name}\" is off: turned off in the config.");
                continue;
            }
            foreach (var type in group)
            {
                if (TryPatch(type, out var reason))
                {
                    continue;
                }
                Off.Add(name);
                // Classes of the group that had already patched are taken out too, so a feature is
                // either fully in or fully out.
                Unpatch(group);
                _log.LogError($"Feature \"{name}\" is off: {type.Name} couldn't be patched ({reason}). The game may have changed; the rest of the mod still works.");
                break;
            }
        }

        // Guards come last, so they only land on methods that still carry patches after the
        // failures above.
        AddGuards();
        return true;
    }

    static HashSet<string> ReadDisabledFeatures(ConfigFile config)
    {
        var disabled = new HashSet<string>();
        if (Features.Count == 0)
        {
            return disabled;
        }
        var names = string.Join(", ", Features.Keys);
        var value = config.Bind(DebugSection, DisabledFeaturesKey, "", $"For testing: features to turn off, separated by commas. Leave empty to play normally. Features: {names}.").Value;
        /// The name has to be matched loosely: there is no list of options in the
        /// configuration file to pick from, so a trailing space or a different
        /// case would or wouldn't turn the feature off depending on how it was typed.
        foreach (var entry in value.Split([',']))
        {
            var name = entry.Trim();
            if (name.Length == 0)
            {
                continue;
            }
            // Matched case-insensitively against the real names, and the real name is stored, so
            // an entry typed in lower case with extra spaces still finds its feature.
            var feature = Features.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
            if (feature != null)
            {
                disabled.Add(feature);
            }
            else
            {
                _log.LogWarning($"DisabledFeatures: there is no feature called \"{name}\". Features: {names}.");
            }
        }
        return disabled;
    }

    static bool TryPatch(Type type, out string reason)
    {
        try
        {
            // Patch returns the methods that were patched; a class that patched nothing skips the
            // member walk and counts as success.
            var patched = _harmony.CreateClassProcessor(type).Patch();
            reason = patched is { Count: > 0 } ? FindMissingMember(type) : null;
            if (reason != null)
            {
                // Taking the class out again means a failed class leaves no patch behind.
                Unpatch([type]);
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            // Errors raised by Harmony itself, such as a target method it can't find, become the
            // reason.
            reason = Describe(exception);
            return false;
        }
    }

    /// A member the patch code uses that the game no longer has only fails when
    /// that code first runs. This resolves every member used by the patch class,
    /// its nested types and the methods of this assembly they reach, and returns
    /// a description of the first one that can't be resolved.
    static string FindMissingMember(Type type)
    {
        var toVisit = new Stack<MethodBase>();
        // Collects the patch class and every type nested in it, because Outermost maps each of
        // them back to the patch class.
        foreach (var nested in AccessTools.GetTypesFromAssembly(OurAssembly)
                     .Where(t => Outermost(t) == type))
        {
            foreach (MethodBase method in nested.GetMethods(AccessTools.allDeclared))
            {
                toVisit.Push(method);
            }
            foreach (MethodBase constructor in nested.GetConstructors(AccessTools.allDeclared))
            {
                toVisit.Push(constructor);
            }
        }

        var visited = new HashSet<MethodBase>();
        while (toVisit.Count > 0)
        {
            var method = toVisit.Pop();
            // The visited set stops the walk at recursion and at methods reached along more than
            // one path.
            if (!visited.Add(method))
            {
                continue;
            }
            // Callees is shared across patch classes, so a helper reached from several of them is
            // read once; a failed read isn't stored and fails again for each class that reaches
            // it.
            if (!Callees.TryGetValue(method, out var callees))
            {
                callees = ReadCallees(method, out var readFailure);
                if (readFailure != null)
                {
                    return $"{method.DeclaringType?.Name}.{method.Name} uses something the game no longer has ({readFailure})";
                }
                Callees[method] = callees;
            }
            foreach (var callee in callees)
            {
                toVisit.Push(callee);
            }
        }
        return null;
    }

    /// The methods of this assembly that a method's IL uses, and the static
    /// initializers of this assembly's types it touches. Every token is resolved
    /// on the way, so a member that no longer exists ends up in the reason.
    static List<MethodBase> ReadCallees(MethodBase method, out string reason)
    {
        reason = null;
        var callees = new List<MethodBase>();
        // Abstract methods and methods without a body give no IL and so no callees.
        var il = method.IsAbstract ? null : method.GetMethodBody()?.GetILAsByteArray();
        if (il == null)
        {
            return callees;
        }

        // Tokens that refer to the type's or method's own generic parameters can only be resolved
        // with these arguments.
        var typeArguments = method.DeclaringType is { IsGenericType: true } declaringType
            ? declaringType.GetGenericArguments()
            : null;
        var methodArguments = method.IsGenericMethod
            ? method.GetGenericArguments()
            : null;
        try
        {
            foreach (var token in MemberTokens(il))
            {
                // ResolveMember throws when the member or its type no longer exists, and the catch
                // turns the first such error into the reason.
                MemberInfo member = method.Module.ResolveMember(token, typeArguments, methodArguments);
                if (member is MethodBase callee && callee.DeclaringType?.Assembly == OurAssembly)
                {
                    // Generic instantiations are reduced to their definition, so each body is read
                    // once and matches the visited set.
                    callees.Add(callee is MethodInfo { IsGenericMethod: true } generic
                        ? generic.GetGenericMethodDefinition()
                        : callee);
                }
                // Touching a type or one of its members can run its static initializer, so that
                // initializer is walked too.
                var touched = member as Type ?? member.DeclaringType;
                if (touched?.Assembly == OurAssembly)
                {
                    ConstructorInfo constructor = touched.TypeInitializer;
                    if (constructor != null)
                    {
                        callees.Add(constructor);
                    }
                }
            }
        }
        catch (Exception readFailure)
        {
            reason = Describe(readFailure);
            return null;
        }
        return callees;
    }

    /// The metadata token of every instruction in a method body that has one,
    /// skipping the operands that don't.
    static IEnumerable<int> MemberTokens(byte[] il)
    {
        var position = 0;
        while (position < il.Length)
        {
            // Two-byte opcodes start with 0xFE; 0xFE followed by 0x01 gives (short)0xFE01, which
            // is the Value that OpCodes stores for that opcode.
            short value = il[position++];
            if (value == 0xFE)
            {
                value = (short)(0xFE00 | il[position++]);
            }
            // A byte that is no opcode throws here, and ReadCallees reports that as the reason.
            var code = OpCodesByValue[value];
            switch (code.OperandType)
            {
                case OperandType.InlineField:
                case OperandType.InlineMethod:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                    yield return BitConverter.ToInt32(il, position);
                    position += 4;
                    break;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    position++;
                    break;
                case OperandType.InlineVar:
                    position += 2;
                    break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    position += 8;
                    break;
                case OperandType.InlineSwitch:
                    // A switch holds a 4-byte count followed by that many 4-byte targets; a count
                    // of 3 skips 16 bytes.
                    position += 4 + BitConverter.ToInt32(il, position) * 4;
                    break;
                case OperandType.InlineNone:
                    break;
                default:
                    // The remaining operand types, such as branch targets, Int32 values, strings
                    // and signatures, are all 4 bytes and carry no member token that is wanted.
                    position += 4;
                    break;
            }
        }
    }

    static void Unpatch(List<Type> types)
    {
        // Copied with ToList because unpatching changes the set being enumerated.
        foreach (var method in _harmony.GetPatchedMethods().ToList())
        {
            foreach (var patch in OurPatches(method).ToList())
            {
                // Matched through Outermost, so patch methods declared in nested types count for
                // their outer patch class.
                if (types.Contains(Outermost(patch.DeclaringType)))
                {
                    _harmony.Unpatch(method, patch);
                }
            }
            /// a guard is only taken away once no other patch of ours is left on
            /// the method
            if (OurPatches(method).All(patch => patch == GuardMethod))
            {
                // All is true when nothing is left, so a method without any of our patches loses
                // its guard as well.
                _harmony.Unpatch(method, GuardMethod);
            }
        }
    }

    /// Every patch this mod has on the method, the guard included.
    static IEnumerable<MethodInfo> OurPatches(MethodBase original)
    {
        if (Harmony.GetPatchInfo(original) is { } info)
        {
            // Filtered by this Harmony instance's Id, so other mods' patches on the same method
            // are left alone.
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Where(patch => patch.owner == _harmony.Id)
                .Select(patch => patch.PatchMethod);
        }
        return [];
    }

    /// Puts the guard as a finalizer on every method the mod patches, except
    /// the ones Jotunn already wraps.
    static void AddGuards()
    {
        foreach (var method in _harmony.GetPatchedMethods().ToList())
        {
            if (WrappedByJotunn(method))
            {
                continue;
            }
            try
            {
                _harmony.Patch(method, finalizer: new HarmonyMethod(GuardMethod));
            }
            catch (Exception exception)
            {
                _log.LogWarning($"Couldn't guard {method.DeclaringType?.Name}.{method.Name} ({Describe(exception)}); a game update that breaks it will show up as errors instead.");
            }
        }
    }

    static bool WrappedByJotunn(MethodBase method)
    {
        return (method.DeclaringType == typeof(ObjectDB) && method.Name is "Awake" or "CopyOtherDB" or "UpdateRegisters")
               || (method.DeclaringType == typeof(ZNetScene) && method.Name == "Awake");
    }

    /// <summary>
    /// As a Harmony finalizer, Guard receives what the original threw, or null, and rethrows
    /// whatever it returns; returning null swallows the error.
    /// </summary>
    static Exception Guard(Exception __exception, MethodBase __originalMethod)
    {
        // Once the mod is off, every error passes through unchanged.
        if (!ModEnabled)
        {
            return __exception;
        }
        /// only a member or type the game no longer has is taken as the mod's
        /// breakage; any other error stays visible
        var inner = Innermost(__exception);
        // Innermost unwraps wrapper exceptions, so a missing member under a
        // TypeInitializationException still counts.
        if (inner is not (MissingMemberException or TypeLoadException))
        {
            return __exception;
        }

        var owners = FindOwners(__exception, __originalMethod, out var core);
        if (core)
        {
            TurnModOff(Describe(__exception));
            return null;
        }
        // A failure that can't be traced to a feature is rethrown rather than swallowed.
        if (owners.Count == 0)
        {
            return __exception;
        }
        foreach (var name in owners)
        {
            // Off.Add is false for a feature already off, so repeated failures before the unpatch
            // runs log and schedule only once.
            if (!Off.Add(name))
            {
                continue;
            }
            _log.LogError($"Feature \"{name}\" is off: {Describe(__exception)}. The game may have changed; the rest of the mod still works.");
            var group = Features[name];
            // The unpatch runs later on Unity's thread; IsOn reports the feature off from this
            // point, before it runs.
            BepInEx.ThreadingHelper.Instance.StartSyncInvoke(() => Unpatch(group));
        }
        return null;
    }

    /// The features a failure belongs to, read from the first frame of the stack
    /// that is code of one of this mod's patch classes. When the stack shows none
    /// of this mod's code, nothing is named. When it shows this mod's code but no
    /// patch class, the patches on the failing method name the features instead.
    /// core is set when the owner is the mod itself.
    static HashSet<string> FindOwners(Exception exception, MethodBase original, out bool core)
    {
        var owners = new HashSet<string>();
        core = false;
        var inOurCode = false;
        // Frames come innermost first, so the first frame of this assembly whose outer type is a
        // patch class decides; helper frames only set inOurCode.
        foreach (var frame in new StackTrace(exception).GetFrames() ?? [])
        {
            var type = Outermost(frame.GetMethod()?.DeclaringType);
            if (type == null || type.Assembly != OurAssembly)
            {
                continue;
            }
            inOurCode = true;
            if (Owners.TryGetValue(type, out var owner))
            {
                core = owner == null;
                if (!core)
                {
                    owners.Add(owner);
                }
                return owners;
            }
        }
        if (!inOurCode)
        {
            return owners;
        }
        // The failure was in this assembly's helper code with no patch class on the stack, so
        // every patch on the failing method names its owner, and a core owner turns the whole mod
        // off.
        foreach (var patch in OurPatches(original))
        {
            if (patch != GuardMethod && Owners.TryGetValue(Outermost(patch.DeclaringType), out var owner))
            {
                if (owner == null)
                {
                    core = true;
                }
                else
                {
                    owners.Add(owner);
                }
            }
        }
        return owners;
    }

    static void TurnModOff(string reason)
    {
        // ModEnabled is only true after loading, so wasOn tells a failure at runtime, deferred to
        // Unity's thread, from one during PatchAll, which unpatches at once.
        var wasOn = ModEnabled;
        ModEnabled = false;
        _log.LogError($"The mod is off: {reason}. The game may have changed; wait for an update of this mod.");
        if (wasOn)
        {
            // UnpatchSelf removes every patch under this Harmony Id, guards included.
            BepInEx.ThreadingHelper.Instance.StartSyncInvoke(_harmony.UnpatchSelf);
        }
        else
        {
            _harmony.UnpatchSelf();
        }
    }

    static Type Outermost(Type type)
    {
        while (type?.DeclaringType != null)
        {
            type = type.DeclaringType;
        }
        return type;
    }

    static Exception Innermost(Exception exception)
    {
        while (exception?.InnerException != null)
        {
            exception = exception.InnerException;
        }
        return exception;
    }

    static string Describe(Exception exception)
    {
        exception = Innermost(exception);
        // Only the first line of the message is kept, so "A\nB" gives "A" and every log entry
        // stays on one line.
        var message = exception.Message.Split('\n')[0].Trim();
        return $"{exception.GetType().Name}: {message}";
    }

    private static readonly Assembly OurAssembly = typeof(SafePatcher).Assembly;
    /// <summary>
    /// Compared against patch methods to tell the guard apart from feature patches.
    /// </summary>
    private static readonly MethodInfo GuardMethod = AccessTools.Method(typeof(SafePatcher), nameof(Guard));
    /// <summary>
    /// Maps each patch class to its feature name, or to null for the mod's own classes.
    /// </summary>
    private static readonly Dictionary<Type, string> Owners = [];
    private static readonly Dictionary<string, List<Type>> Features = [];
    /// <summary>
    /// Nothing ever removes a name, so a feature stays off until the game restarts.
    /// </summary>
    private static readonly HashSet<string> Off = [];
    private static readonly Dictionary<MethodBase, List<MethodBase>> Callees = [];
    /// <summary>
    /// Maps each opcode's Value to its OpCode, so MemberTokens can find the operand size of each
    /// instruction.
    /// </summary>
    private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static).Select((@field) => (OpCode)@field.GetValue(null)).ToDictionary(code => code.Value);
    private static Harmony _harmony;
    private static ManualLogSource _log;
}
