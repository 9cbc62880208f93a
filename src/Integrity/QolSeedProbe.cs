/*
 * Finds QoL_Unknown.SeedManager by scanning the loaded assemblies once on first use. It then reads
 * the static IsSeeded and CurrentSeed members, each a field or a property, and calls
 * SetSeed(string). TrySetSeed passes the seed as an invariant-culture string and reports success
 * only when a read-back shows the run is seeded with that exact number. If the mod's assembly
 * loads after the first use, the type stays unresolved.
 */
using System;
using System.Globalization;
using System.Reflection;
using DailySeeds.Core;
using HarmonyLib;

namespace DailySeeds.Integrity
{
    /// <summary>
    /// Reads and sets QoL Unknown's seed state by reflection: that mod is optional and its type is absent without it.
    /// </summary>
    internal static class QolSeedProbe
    {
        public const string Guid = "org.bepinex.plugins.qol_unknown";

        static bool _initialised;
        static Type _seedManager;
        static MemberInfo _isSeeded;    // bool property or field
        static MemberInfo _currentSeed;
        static MethodInfo _setSeed;

        /// <summary>True once the mod's types are resolvable in the running game.</summary>
        public static bool Present { get { Init(); return _seedManager != null; } }

        /// <summary>Current readable state; false when it cannot be read.</summary>
        public static bool TryRead(out bool seeded, out long seed)
        {
            seeded = false;
            seed = 0;
            try
            {
                Init();
                if (_isSeeded == null) return false;
                // CurrentSeed is optional. Without it, seed stays 0 and the read still succeeds.
                seeded = Convert.ToBoolean(Get(_isSeeded));
                var s = _currentSeed != null ? Get(_currentSeed) : null;
                if (s != null) seed = Convert.ToInt64(s);
                return true;
            }
            catch (Exception e)
            {
                DebugLog.Verbose("QoL seed state not readable: " + e.Message);
                return false;
            }
        }

        public static bool TrySetSeed(int seed)
        {
            try
            {
                Init();
                if (_setSeed == null) return false;
                // Example: 12345 becomes "12345", and -5 becomes "-5" regardless of the player's
                // locale.
                _setSeed.Invoke(null, new object[] { seed.ToString(CultureInfo.InvariantCulture) });
                // Example: reading back seeded = true and 12345 as a long, compared with the int
                // 12345, gives true. An unseeded state or a different number gives false.
                return TryRead(out var seeded, out var read) && seeded && read == seed;
            }
            catch (Exception e)
            {
                // Method.Invoke wraps the mod's own exception, so the inner message is logged when
                // there is one.
                DebugLog.Warn("Could not set QoL Unknown's seed: " + (e.InnerException ?? e).Message);
                return false;
            }
        }

        // The type is looked up once, on first use.
        static void Init()
        {
            if (_initialised) return;
            // Set first, so a failed lookup is not repeated on later calls.
            _initialised = true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // With throwOnError false, GetType returns null instead of throwing, and the first
                // assembly that defines the type wins.
                _seedManager = asm.GetType("QoL_Unknown.SeedManager", false);
                if (_seedManager != null) break;
            }
            if (_seedManager == null) return;
            _isSeeded = Member(_seedManager, "IsSeeded");
            _currentSeed = Member(_seedManager, "CurrentSeed");
            _setSeed = AccessTools.Method(_seedManager, "SetSeed", new[] { typeof(string) });
            DebugLog.Verbose("QoL seed bridge: state readable=" + (_isSeeded != null) + ", SetSeed=" + (_setSeed != null));
        }

        static MemberInfo Member(Type t, string name)
        {
            // A field of that name takes precedence over a property.
            return (MemberInfo)AccessTools.Field(t, name) ?? AccessTools.Property(t, name);
        }

        static object Get(MemberInfo m)
        {
            // Only static members are read, so the instance argument is null.
            return m is FieldInfo f ? f.GetValue(null) : ((PropertyInfo)m).GetValue(null, null);
        }
    }
}
