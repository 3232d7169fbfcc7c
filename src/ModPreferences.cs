/*
 * Holds the mod's MelonLoader preferences in one category and exposes them as clamped properties.
 * Values are read from the entries on each access rather than cached. Initialize must run first:
 * it creates the category and every entry, and each property goes through Entry, which throws
 * while its entry is still null. The Effective values combine a base with a multiplier, and
 * GetMonsterDamageMultiplier reparses its string on every call.
 */
using System;
using System.Globalization;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;

namespace CrowbarShop
{
    internal static class ModPreferences
    {
        private const string CategoryId = "CrowbarShop";
        private const string CategoryDisplayName = "CrowbarShop";

        private static MelonPreferences_Category _category;
        private static MelonPreferences_Entry<bool> _enabled;
        private static MelonPreferences_Entry<bool> _verbose;
        private static MelonPreferences_Entry<int> _price;
        private static MelonPreferences_Entry<int> _damage;
        private static MelonPreferences_Entry<float> _damageMultiplier;
        private static MelonPreferences_Entry<int> _attackCooldownMs;
        private static MelonPreferences_Entry<float> _cooldownMultiplier;
        private static MelonPreferences_Entry<bool> _hitFeedback;
        private static MelonPreferences_Entry<bool> _hitStun;
        private static MelonPreferences_Entry<bool> _unlockCrowbar;
        private static MelonPreferences_Entry<string> _monsterDamageMultipliers;
        private static MelonPreferences_Entry<string> _placement;

        internal static bool Enabled => Entry(ref _enabled).Value;
        internal static bool Verbose => Entry(ref _verbose).Value;
        internal static int Price => Math.Max(0, Entry(ref _price).Value);
        internal static int Damage => Math.Max(1, Entry(ref _damage).Value);
        internal static float DamageMultiplier => Mathf.Clamp(Entry(ref _damageMultiplier).Value, 0.01f, 100f);
        internal static int AttackCooldownMs => Math.Max(50, Entry(ref _attackCooldownMs).Value);
        internal static float CooldownMultiplier => Mathf.Clamp(Entry(ref _cooldownMultiplier).Value, 0.05f, 100f);
        internal static bool HitFeedback => Entry(ref _hitFeedback).Value;
        internal static bool HitStun => Entry(ref _hitStun).Value;
        internal static bool UnlockCrowbar => Entry(ref _unlockCrowbar).Value;
        internal static string MonsterDamageMultipliers => Entry(ref _monsterDamageMultipliers).Value;
        internal static string Placement => Entry(ref _placement).Value;
        /// <summary>
        /// The defaults give 90 × 0.6 = 54. At the floor, 1 × 0.01 rounds to 0, and Math.Max lifts
        /// it back to 1.
        /// </summary>
        internal static int EffectiveDamage => Math.Max(1, (int)Math.Round(Damage * DamageMultiplier));
        /// <summary>
        /// The defaults give 850 × 1.0 = 850; a multiplier of 0.5 gives 425, and the result is
        /// never under 50 ms.
        /// </summary>
        internal static int EffectiveCooldownMs => Math.Max(50, (int)Math.Round(AttackCooldownMs * CooldownMultiplier));

        internal static void Initialize()
        {
            // Returns early on any later call, so entries are never created twice.
            if (_category != null) return;

            // The category must exist before CreateEntry runs, since that helper throws otherwise.
            _category = MelonPreferences.CreateCategory(CategoryId, CategoryDisplayName);
            _enabled = CreateEntry("Enabled", true, "Enabled",
                "Add a crowbar vending machine and crowbar combat tweaks.");
            _verbose = CreateEntry("Verbose", false, "Verbose logging",
                "Log injections, placement and damage calculations.");
            _price = CreateEntry("Price", 488, "Crowbar price",
                "Price shown on the vending machine.");
            _damage = CreateEntry("Damage", 90, "Crowbar damage",
                "Base HP damage per crowbar hit.");
            _damageMultiplier = CreateEntry("DamageMultiplier", 0.6f, "Damage multiplier",
                "Final damage = Damage x DamageMultiplier.");
            _attackCooldownMs = CreateEntry("AttackCooldownMs", 850, "Attack cooldown (ms)",
                "Base crowbar swing cooldown in milliseconds.");
            _cooldownMultiplier = CreateEntry("CooldownMultiplier", 1.0f, "Cooldown multiplier",
                "Final cooldown = AttackCooldownMs x CooldownMultiplier.");
            _hitFeedback = CreateEntry("HitFeedback", true, "Hit sound / effect",
                "Play the teddy bat hit sound and VFX on every crowbar hit.");
            _hitStun = CreateEntry("HitStun", true, "Hit stun",
                "Add the teddy bat flinch abnormal to crowbar hits.");
            _unlockCrowbar = CreateEntry("UnlockCrowbar", true, "Unlock crowbar restriction",
                "Remove the 'put this item down first' restriction while holding the crowbar.");
            _monsterDamageMultipliers = CreateEntry("MonsterDamageMultipliers", "",
                "Per-monster damage multipliers",
                "Format: mimic=1.5; HeavyD=0.5. Match by MonsterData name. Default 1.0.");
            _placement = CreateEntry("Placement", "NextToExisting",
                "Placement mode (NextToExisting / ReplaceExisting)",
                "NextToExisting clones an existing vending machine next to the anchor; ReplaceExisting changes an existing machine instead.");
        }

        internal static void Log(string message)
        {
            // Messages are dropped unless Verbose is on; errors and warnings elsewhere go straight
            // to MelonLogger and are not gated.
            if (Verbose) MelonLogger.Msg(message);
        }

        /// <summary>
        /// Parses a spec such as "A=2; b=x; B=3": entries split on ';', each must hold exactly one
        /// '=', names are trimmed and matched case-insensitively, and values parse with the
        /// invariant culture. The first entry that matches and parses wins, so for monster b the
        /// unparsable "b=x" is skipped and "B=3" returns 3.
        /// </summary>
        internal static float GetMonsterDamageMultiplier(string monsterName)
        {
            string spec = MonsterDamageMultipliers;
            // A blank spec or an empty monster name means no scaling.
            if (string.IsNullOrWhiteSpace(spec) || string.IsNullOrEmpty(monsterName)) return 1f;
            foreach (string entry in spec.Split(';'))
            {
                string[] parts = entry.Split('=');
                if (parts.Length != 2) continue;
                // Clamped to 0–100, so an entry of 0 turns the crowbar's HP change on that monster
                // into 0.
                if (string.Equals(parts[0].Trim(), monsterName, StringComparison.OrdinalIgnoreCase) &&
                    float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    return Mathf.Clamp(v, 0f, 100f);
            }
            return 1f;
        }

        /// <summary>
        /// Every property reads through this guard, so reading a preference before Initialize
        /// throws InvalidOperationException with a clear message instead of a null reference.
        /// </summary>
        private static MelonPreferences_Entry<T> Entry<T>(ref MelonPreferences_Entry<T> field)
        {
            if (field == null)
                throw new InvalidOperationException("ModPreferences.Initialize() must run first.");
            return field;
        }

        private static MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue,
            string displayName, string description = null)
        {
            if (_category == null)
                throw new InvalidOperationException("Preference category not initialized.");
            return _category.CreateEntry(identifier, defaultValue, displayName, description);
        }
    }
}
