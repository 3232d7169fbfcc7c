/*
 * Rewrites the crowbar's combat data in the game's Excel tables only once: skill sequence 18006,
 * its abnormal 18006, and the cooldown of skill 10806. Apply waits until the ExcelDataManager is
 * reachable, then marks itself done before running the three steps. Each step catches its own
 * exception, so one failure is logged without stopping the others. Fields are written by
 * reflection through SetField, and ActiveAttackPatch later scales the resulting HP change per
 * monster.
 */
using System;
using System.Reflection;
using Bifrost;
using Bifrost.Cooked;
using HarmonyLib;
using MelonLoader;
using Mimic.Actors;

namespace CrowbarShop
{
    internal static class CrowbarCombatTuning
    {
        private static bool _applied;

        internal static void Apply()
        {
            if (_applied)
            {
                return;
            }

            var excel = ShopGroupInjector.GetExcelDataManager();
            if (excel == null)
            {
                return;
            }

            // Set before the steps run, so a step that throws or finds nothing is not retried on
            // later calls.
            _applied = true;
            ApplySequence(excel);
            ApplyDamage(excel);
            ApplyCooldown(excel);
        }

        private static void ApplySequence(ExcelDataManager excel)
        {
            // A missing sequence ends only this step; ApplyDamage and ApplyCooldown still run.
            if (!excel.SkillSequenceInfoDict.TryGetValue(18006, out SkillSequenceInfo sequence) || sequence == null)
            {
                MelonLogger.Warning("[CrowbarShop] 找不到技能序列 18006。");
                return;
            }

            try
            {
                if (ModPreferences.HitFeedback)
                {
                    SetField(typeof(SkillSequenceInfo), sequence, "SkillTagetEffectId", 40007);
                    if (excel.AbnormalDict.TryGetValue(18006, out AbnormalInfo abnormal) && abnormal != null)
                    {
                        foreach (var element in abnormal.ElementList)
                        {
                            var value = element.Value;
                            if (value != null && value.SkillTargetEffectId == 40008)
                            {
                                SetField(value.GetType(), value, "SkillTargetEffectId", 0);
                            }
                        }
                    }
                }

                // Damage is stored as a negative long: the defaults of 90 × 0.6 give
                // EffectiveDamage 54, which is written as -54.
                SetField(typeof(SkillSequenceInfo), sequence, "MutableValue", -(long)ModPreferences.EffectiveDamage);
                // The Contains check stops 20001 from being added twice; Add returns the updated
                // collection, which is why it is assigned back.
                if (ModPreferences.HitStun && !sequence.AbnormalMasterIDs.Contains(20001))
                {
                    sequence.AbnormalMasterIDs = sequence.AbnormalMasterIDs.Add(20001);
                }
                MelonLogger.Msg($"[CrowbarShop] 撬棍序列 18006：伤害 {ModPreferences.EffectiveDamage}（{ModPreferences.Damage}×{ModPreferences.DamageMultiplier}，走 ActiveAttack 结算），冷却 {ModPreferences.EffectiveCooldownMs}ms，反馈 40007，硬直 {ModPreferences.HitStun}");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CrowbarShop] 调整撬棍序列失败：" + ex.Message);
            }
        }

        private static void ApplyDamage(ExcelDataManager excel)
        {
            if (!excel.AbnormalDict.TryGetValue(18006, out AbnormalInfo abnormal) || abnormal == null)
            {
                return;
            }

            try
            {
                foreach (var element in abnormal.ElementList)
                {
                    // Only Hp stat elements are zeroed, leaving the MutableValue set in
                    // ApplySequence as the HP amount this class configures. The value is passed as
                    // 0L because SetValue throws on a boxed value of the wrong type, which the
                    // catch would log.
                    if (element.Value is AbnormalStatsElementInfo stats && stats.MutableStatType == MutableStatType.Hp)
                    {
                        SetField(typeof(AbnormalStatsElementInfo), stats, "Value", 0L);
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CrowbarShop] 调整撬棍伤害失败：" + ex.Message);
            }
        }

        private static void ApplyCooldown(ExcelDataManager excel)
        {
            if (!excel.SkillInfoDict.TryGetValue(10806, out SkillInfo skill) || skill == null)
            {
                return;
            }

            try
            {
                // The defaults give 850 ms × 1.0 = 850; EffectiveCooldownMs never drops below 50.
                SetField(typeof(SkillInfo), skill, "Cooltime", ModPreferences.EffectiveCooldownMs);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CrowbarShop] 调整撬棍冷却失败：" + ex.Message);
            }
        }

        /// <summary>
        /// A missing field is logged and skipped instead of throwing, so the caller carries on with
        /// its remaining writes.
        /// </summary>
        private static void SetField(Type type, object instance, string name, object value)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                MelonLogger.Warning("[CrowbarShop] 找不到字段 " + type.Name + "." + name + "。");
                return;
            }

            field.SetValue(instance, value);
        }
    }

    /// <summary>
    /// Active only when Enabled was true at load, because Core applies patches during
    /// initialization.
    /// </summary>
    [HarmonyPatch(typeof(ProtoActor), "ActiveAttack")]
    internal static class ActiveAttackPatch
    {
        /// <summary>
        /// Scales the crowbar's HP change on a monster by its MonsterDamageMultipliers entry. Any
        /// exception falls through to the original method with the change unscaled.
        /// </summary>
        private static void Prefix(SkillSequenceInfo sequence, ProtoActor target, ref long hpChange)
        {
            try
            {
                string monster = target?.MonsterData?.Name;
                // Any other sequence, or a target with no monster name, keeps the original
                // hpChange.
                if (sequence?.MasterID != 18006 || monster == null)
                {
                    return;
                }

                float multiplier = ModPreferences.GetMonsterDamageMultiplier(monster);
                // Math.Round uses banker's rounding. An hpChange of -54 with multiplier 1.5 gives
                // -81, and with 0.25 gives -13.5, which rounds to -14.
                long scaled = (long)Math.Round(hpChange * (double)multiplier);
                ModPreferences.Log($"[CrowbarShop] 撬棍命中 {monster}：{hpChange}×{multiplier} = {scaled}");
                hpChange = scaled;
            }
            catch
            {
            }
        }
    }
}
