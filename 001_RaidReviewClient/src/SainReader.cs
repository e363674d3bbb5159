using System;
using System.Linq;
using System.Reflection;

namespace RaidReviewClient
{
    // Reads SAIN's per-bot decision names via reflection, so there is no
    // compile-time reference to SAIN. Degrades to null (= no field) if SAIN
    // is absent.
    internal static class SainReader
    {
        internal static bool Available { get { Init(); return _getSain != null; } }

        private static bool _init;
        private static MethodInfo _getSain;
        private static PropertyInfo _decision;
        private static PropertyInfo _combat, _squad, _self;

        private static void Init()
        {
            if (_init) return;
            _init = true;
            var sain = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "SAIN");
            var enable = sain?.GetType("SAIN.SAINEnableClass");
            _getSain = enable?.GetMethod("GetSAIN", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), sain.GetType("SAIN.Components.BotComponent").MakeByRefType() }, null);
            var botComponentType = sain?.GetType("SAIN.Components.BotComponent");
            _decision = botComponentType?.GetProperty("Decision");
            var decisionType = _decision?.PropertyType;
            _combat = decisionType?.GetProperty("CurrentCombatDecision");
            _squad = decisionType?.GetProperty("CurrentSquadDecision");
            _self = decisionType?.GetProperty("CurrentSelfDecision");
            RaidReviewPlugin.Logger.LogInfo($"[RAID-REVIEW] SAIN decisions: "
                + (_getSain != null && _combat != null ? "available" : "not available"));
        }

        // Decision names: "Retreat" -> "SAIN:Retreat"; "SAIN:peaceful" when the
        // bot has no active (non-None) decision; null when SAIN is absent.
        internal static string Decision(string profileId)
        {
            Init();
            if (_getSain == null || _combat == null) return null;
            try
            {
                var args = new object[] { profileId, null };
                if (!(bool)_getSain.Invoke(null, args) || args[1] == null) return null;
                var decision = _decision.GetValue(args[1]);
                foreach (var prop in new[] { _self, _squad, _combat })
                {
                    var v = prop?.GetValue(decision)?.ToString();
                    // Enum.ToString -> name ("Retreat"); boxed values or int-backed
                    // enums come back as numbers ("0"). None is SAIN's default.
                    if (string.IsNullOrEmpty(v) || v == "None" || v == "0") continue;
                    return "SAIN:" + v;
                }
                return "SAIN:peaceful";
            }
            catch { return null; }
        }
    }
}
