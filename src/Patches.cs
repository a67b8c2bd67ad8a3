using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot.Biomes;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Biome = Heightmap.Biome;

namespace GatedLootUnidentified
{
    internal static class Patches
    {
        private const string KeyPrefix = "dordaren_identify_unlocked_";

        // Biomes whose boss cap is lifted for the roll currently running on this thread.
        [ThreadStatic]
        private static HashSet<Biome> _bypassBiomes;

        internal static void Apply(Harmony harmony)
        {
            var sel = AccessTools.Method(typeof(LootRoller), nameof(LootRoller.SelectDropType));
            var onSel = AccessTools.Method(typeof(SacrificeUI), "OnSelectedItemsChanged");
            var rolls = AccessTools.Method(typeof(EnchantingUIController), "LootRollSelectedItems");
            var pot = AccessTools.Method(typeof(EnchantingUIController), "GetPotentialItemRollsByCategory");
            var cap = AccessTools.Method(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.GetCurrentOrLowerBiomeByDefeatedBossSettings));
            if (sel == null || onSel == null || rolls == null || pot == null || cap == null)
            {
                throw new MissingMethodException("One of SelectDropType / OnSelectedItemsChanged / LootRollSelectedItems / GetPotentialItemRollsByCategory / GetCurrentOrLowerBiomeByDefeatedBossSettings not found");
            }
            harmony.Patch(sel,  postfix: new HarmonyMethod(typeof(Patches), nameof(SelectDropType_Postfix)));
            harmony.Patch(onSel, postfix: new HarmonyMethod(typeof(Patches), nameof(OnSelectedItemsChanged_Postfix)));
            harmony.Patch(rolls, prefix: new HarmonyMethod(typeof(Patches), nameof(LootRollSelectedItems_Prefix)),
                                  postfix: new HarmonyMethod(typeof(Patches), nameof(LootRollSelectedItems_Postfix)));
            harmony.Patch(pot, prefix: new HarmonyMethod(typeof(Patches), nameof(PotentialRolls_Prefix)),
                                postfix: new HarmonyMethod(typeof(Patches), nameof(PotentialRolls_Postfix)));
            harmony.Patch(cap, prefix: new HarmonyMethod(typeof(Patches), nameof(BiomeCap_Prefix)));
        }

        // Whether the boss-kill biome cap applies under the current settings.
        private static bool BossCapActive()
        {
            if (!Plugin.BlockIdentifyUntilBossKilled.Value) return false;
            if (LootRoller.CheatDisableGating) return false;
            return GatedItemTypeHelper.UsesBossBiomeCap(EpicLoot.EpicLoot.GetGatedItemTypeMode());
        }

        internal static string BiomeName(Biome b) { return BiomeDataManager.GetName(b); }

        // Persistent per-world unlock (a ZoneSystem global key, synced to clients automatically).
        internal static bool IsUnlockedByKey(Biome biome)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyPrefix + BiomeName(biome));
        }

        // True when this biome's gear is capped by the current boss state.
        // Asks the mod's own helper whether this biome is capped, and clears any bypass
        // set on this thread first so that answer is the real boss-gate answer.
        internal static bool BossLocked(Biome biome)
        {
            if (!BossCapActive() || biome == Biome.None) return false;
            // The saved bypass is restored in finally, so asking this question from inside a
            // bypassed roll leaves that roll's bypass intact.
            var savedBypass = _bypassBiomes;
            _bypassBiomes = null;
            try
            {
                var mode = EpicLoot.EpicLoot.GetGatedItemTypeMode();
                // While _bypassBiomes is null, BiomeCap_Prefix answers only from the world unlock
                // key, so a biome differs from its capped result exactly when the boss is unbeaten
                // and no key is set.
                return GatedItemTypeHelper.GetCurrentOrLowerBiomeByDefeatedBossSettings(biome, mode) != biome;
            }
            finally { _bypassBiomes = savedBypass; }
        }

        private static Biome BiomeOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || !item.IsUnidentified()) return Biome.None;
            return EnchantHelper.GetBiomeFromUnidentifiedItem(item);
        }

        // Distinct biomes among the supplied items whose gear is still boss-locked & not unlocked.
        private static HashSet<Biome> PayableBiomes(IEnumerable<ItemDrop.ItemData> items)
        {
            var result = new HashSet<Biome>();
            foreach (var item in items)
            {
                var b = BiomeOf(item);
                if (b != Biome.None && BossLocked(b) && !IsUnlockedByKey(b)) result.Add(b);
            }
            return result;
        }

        // Hard level gate: refuses identifying unidentified gear under an enchanting table
        // whose Sacrifice level is below the configured requirement for its biome.
        private static bool TableLevelBlocked(IEnumerable<ItemDrop.ItemData> items, out string reason)
        {
            reason = null;
            if (!Plugin.RequireTableLevel.Value) return false;
            var table = EnchantingTableUI.instance != null ? EnchantingTableUI.instance.SourceTable : null;
            int sacLevel = table != null ? table.GetFeatureLevel(EnchantingFeature.Sacrifice) : 0;
            var map = Plugin.ParseLevelMap();
            foreach (var item in items)
            {
                var b = BiomeOf(item);
                if (b == Biome.None) continue;
                // Biomes missing from the level map have no level requirement. With no table, the
                // level is taken as 0, so any configured requirement above 0 blocks.
                if (map.TryGetValue(BiomeName(b), out int required) && sacLevel < required)
                {
                    reason = $"Sacrifice level {required} required to identify {BiomeName(b)} gear (table is level {sacLevel}).";
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- unlock fees

        // Per-item fee: the biome's unlock amount scaled by the per-item fraction, never below 1.
        private static int PerItemAmount(Plugin.UnlockCost c)
        {
            // Rounds up and never falls below 1. For example, an amount of 10 with a fraction of
            // 0.15 gives ceil(1.5) = 2, and an amount of 2 with 0.1 gives ceil(0.2) = 1.
            return Math.Max(1, Mathf.CeilToInt(c.Amount * Plugin.PerItemCostFraction.Value));
        }

        // Combined fee for identifying the selected items: the per-item fee for each
        // locked item times its count, summed by cost item.
        private static Dictionary<string, int> PerItemFee(List<Tuple<ItemDrop.ItemData, int>> items, out string missingBiome)
        {
            missingBiome = null;
            var unlocks = Plugin.ParseUnlockCosts();
            var cost = new Dictionary<string, int>();
            foreach (var t in items)
            {
                var b = BiomeOf(t.Item1);
                if (b == Biome.None || !BossLocked(b) || IsUnlockedByKey(b)) continue; // free item
                if (!unlocks.TryGetValue(BiomeName(b), out var c))
                {
                    // The last biome without a configured cost is reported, and no fee for it is
                    // added. Callers must treat a non-null missingBiome as a refusal.
                    missingBiome = BiomeName(b);
                    continue;
                }
                // The stack count is clamped to at least 1 so that a zero count still pays one
                // fee. For example, a fee of 2 on a stack of 3 gives 6.
                int perItem = PerItemAmount(c) * Math.Max(1, t.Item2);
                // Biomes that share a cost item are added into one entry, so affordability is
                // checked against the combined total.
                cost[c.Item] = cost.TryGetValue(c.Item, out int cur) ? cur + perItem : perItem;
            }
            return cost;
        }

        private static bool CanAfford(Dictionary<string, int> cost)
        {
            if (Player.m_localPlayer == null) return false;
            // The no-cost cheat makes every fee affordable, and Pay skips removal under the same
            // condition, so the two stay consistent.
            if (Player.m_localPlayer.NoCostCheat()) return true;
            var inv = InventoryManagement.Instance;
            foreach (var kv in cost)
            {
                if (inv.CountItem(kv.Key) < kv.Value) return false;
            }
            return true;
        }

        private static void Pay(Dictionary<string, int> cost)
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.NoCostCheat()) return;
            var inv = InventoryManagement.Instance;
            foreach (var kv in cost) inv.RemoveItem(kv.Key, kv.Value);
        }

        private static string DisplayName(string prefab)
        {
            var prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        // Cost rows in the game's native list style, appended to the identify cost list.
        private static List<InventoryItemListElement> CostRows(Dictionary<string, int> cost)
        {
            var rows = new List<InventoryItemListElement>();
            foreach (var kv in cost)
            {
                var prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                if (prefabObj == null) { Plugin.Log.LogWarning($"Unlock cost item '{kv.Key}' not found in ObjectDB; check UnlockCosts."); continue; }
                var item = prefabObj.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefabObj;
                item.m_stack = kv.Value;
                rows.Add(new InventoryItemListElement { Item = item });
            }
            return rows;
        }

        // -------------------------------------------------- drop conversion and roll patches

        // When a gated magic-capable item would otherwise yield no drop, turn it (at the
        // configured chance) into an unidentified drop so it must later be identified at an
        // enchanting table.
        private static void SelectDropType_Postfix(LootDrop lootDrop, bool __1, bool cheatsActive, ref LootDropType __result)
        {
            try
            {
                if (!Plugin.GatedDropsBecomeUnidentified.Value) return;
                // Only drops the stock roll already turned into NoDrop are converted. The second
                // argument being true, or cheats being active, leaves the result alone.
                if (__result != LootDropType.NoDrop || __1 || cheatsActive) return;
                if (LootRoller.CheatDisableGating) return;
                if (Player.m_localPlayer == null || lootDrop == null || string.IsNullOrEmpty(lootDrop.Item)) return;

                var mode = EpicLoot.EpicLoot.GetGatedItemTypeMode();
                if (mode == GatedItemTypeMode.Unlimited) return;
                if (GatedItemTypeHelper.IsItemAvailableUngated(lootDrop.Item, mode)) return;

                var prefabObj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(lootDrop.Item) : null;
                var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                if (drop == null || !EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData)) return;

                // Random.value lies in [0,1], so a chance of 1 converts every eligible drop and 0
                // converts almost none. For example, at 0.25 roughly one in four is converted.
                if (UnityEngine.Random.value > Plugin.GatedDropChance.Value) return;

                __result = LootDropType.Unidentified;
                if (Plugin.Verbose.Value) Plugin.Log.LogInfo($"Gated drop '{lootDrop.Item}' converted to an unidentified item of its own tier.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"SelectDropType postfix failed: {ex.Message}");
            }
        }

        // Lets biomes that are bypassed on this thread, or unlocked for the world, pass the
        // boss-kill cap unchanged.
        private static bool BiomeCap_Prefix(Biome biome, ref Biome __result)
        {
            try
            {
                if (biome == Biome.None) return true;
                // Returning false skips the stock cap and reports the biome itself, which means
                // uncapped.
                if (_bypassBiomes != null && _bypassBiomes.Contains(biome)) { __result = biome; return false; }
                // A world unlock counts only while the boss block is enabled; with it off the
                // stock cap applies unchanged.
                if (Plugin.BlockIdentifyUntilBossKilled.Value && IsUnlockedByKey(biome)) { __result = biome; return false; }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"BiomeCap prefix failed: {ex.Message}");
            }
            return true;
        }

        // While the potential-roll preview is built, payable locked biomes are bypassed so the
        // preview matches what identifying will yield after paying the per-item fee.
        private static void PotentialRolls_Prefix(List<ItemDrop.ItemData> itemsSelected, out HashSet<Biome> __state)
        {
            // The previous bypass is saved before anything can throw, so the postfix always
            // restores exactly what was there, even when PayableBiomes fails.
            __state = _bypassBiomes;
            try
            {
                if (Plugin.AllowPerItemPayment.Value && itemsSelected != null) _bypassBiomes = PayableBiomes(itemsSelected);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"PotentialRolls prefix failed: {ex.Message}");
            }
        }

        private static void PotentialRolls_Postfix(HashSet<Biome> __state)
        {
            _bypassBiomes = __state;
        }

        // Identifying boss-locked gear is refused unless per-item payment is allowed, a cost is
        // configured for each affected biome and the combined fee is affordable. When it is,
        // those biomes roll uncapped and the fee is taken in the postfix once items were rolled.
        private static bool LootRollSelectedItems_Prefix(List<Tuple<ItemDrop.ItemData, int>> items, ref List<InventoryItemListElement> __result, out object __state)
        {
            // __state carries the fee to the postfix; it stays null when nothing is owed, so the
            // postfix never charges for an unlocked or free selection.
            __state = null;
            try
            {
                if (items == null || items.Count == 0) return true;
                var selectedItems = items.Select(t => t.Item1).ToList();
                // The table-level check comes before any fee logic, so it blocks even biomes that
                // are unlocked or payable.
                if (TableLevelBlocked(selectedItems, out var reason)) return Refuse(reason, ref __result);
                var lockedBiomes = PayableBiomes(selectedItems);
                // Returns true with no bypass set, so the roll goes ahead capped as normal.
                if (lockedBiomes.Count == 0) return true;
                if (!Plugin.AllowPerItemPayment.Value)
                    return Refuse("Locked: defeat the " + BiomeName(lockedBiomes.First()) + " boss or unlock the tier at this table first.", ref __result);
                var cost = PerItemFee(items, out var missingBiome);
                if (missingBiome != null) return Refuse("No unlock cost configured for " + missingBiome + " gear.", ref __result);
                if (!CanAfford(cost))
                    return Refuse("Locked: you cannot afford the identify fee (" + string.Join(", ", cost.Select(kv => $"{kv.Value} {DisplayName(kv.Key)}")) + ").", ref __result);

                __state = cost;
                // Set after every check has passed, so a refused identify never leaves a bypass
                // behind. The postfix clears it again; the catch below clears it too, so a failure
                // part-way cannot leave biomes uncapped for later rolls on this thread.
                _bypassBiomes = lockedBiomes; // these biomes roll uncapped; others stay capped
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"LootRollSelectedItems prefix failed: {ex.Message}");
                _bypassBiomes = null;
                return true;
            }
        }

        private static void LootRollSelectedItems_Postfix(List<InventoryItemListElement> __result, object __state)
        {
            // Cleared unconditionally before anything else, so even a postfix that throws cannot
            // leak the bypass into the next roll.
            _bypassBiomes = null;
            try
            {
                // The fee is taken only when the roll produced items; a roll that returned nothing
                // or was refused costs the player nothing.
                if (__state is Dictionary<string, int> cost && __result != null && __result.Count > 0)
                {
                    Pay(cost);
                    if (Plugin.Verbose.Value) Plugin.Log.LogInfo("Identify fee paid: " + string.Join(", ", cost.Select(kv => $"{kv.Value} {kv.Key}")));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"LootRollSelectedItems postfix failed: {ex.Message}");
            }
        }

        // Stop the sacrifice here: tell the player why, null the result and skip the stock method body.
        private static bool Refuse(string reason, ref List<InventoryItemListElement> result)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
            if (Plugin.Verbose.Value) Plugin.Log.LogInfo("Identify refused: " + reason);
            result = null;
            return false;
        }

        // Identify-UI presentation: find the locked biome from the currently selected items,
        // block the Identify button or show the fee so the cost explains itself, and offer an
        // Unlock button when an unlock cost is configured, usable once it is affordable.
        private static readonly Dictionary<SacrificeUI, Button> _unlockButtons = new Dictionary<SacrificeUI, Button>();

        private static void OnSelectedItemsChanged_Postfix(SacrificeUI __instance)
        {
            try
            {
                var modeValue = Traverse.Create(__instance).Field("_sacrificeMode").GetValue();
                // A mode value of 1 is treated as identify mode. In every other mode the unlock
                // button is hidden and the stock UI is left as is.
                bool identifyMode = modeValue != null && Convert.ToInt32(modeValue) == 1;
                var btn = GetUnlockButton(__instance);
                if (!identifyMode) { if (btn) btn.gameObject.SetActive(false); return; }

                var items = __instance.AvailableItems.GetSelectedItems<IListElement>()
                    .Select(x => new Tuple<ItemDrop.ItemData, int>(x.Item1.GetItem(), x.Item2)).ToList();
                var selectedItems = items.Select(t => t.Item1).ToList();
                if (TableLevelBlocked(selectedItems, out var levelReason))
                {
                    __instance.MainButton.interactable = false;
                    Append(__instance, levelReason);
                    if (btn) btn.gameObject.SetActive(false);
                    return;
                }
                var lockedBiomes = PayableBiomes(selectedItems);
                if (lockedBiomes.Count == 0) { if (btn) btn.gameObject.SetActive(false); return; }

                var unlocks = Plugin.ParseUnlockCosts();
                // When several biomes are locked, only the first found drives the note and the
                // unlock button; the identify fee itself still covers all of them.
                var biome = lockedBiomes.First();
                string biomeName = BiomeName(biome);
                string lockNote = $"<color=#ff7a7a>{biomeName} boss not defeated.</color>";

                if (!Plugin.AllowPerItemPayment.Value || !unlocks.TryGetValue(biomeName, out var unlock))
                {
                    __instance.MainButton.interactable = false;
                    Append(__instance, lockNote + " Locked until the boss is killed" + (unlocks.ContainsKey(biomeName) ? " or the tier is unlocked." : "."));
                }
                else
                {
                    // A real per-item fee: the popup's cost region shows the combined fee in native style.
                    var fee = PerItemFee(items, out var missing);
                    var selectedStyle = __instance.IdentifyStyle.options[__instance.IdentifyStyle.value].text;
                    var sacrificeValue = EnchantingTableUI.instance.SourceTable.GetFeatureCurrentValue(EnchantingFeature.Sacrifice);
                    // The feature value is read as a percentage. For example, 20 gives a catch
                    // rate of 0.8, while 0 or NaN gives 1.
                    float catchRate = sacrificeValue.Item1 == 0 || float.IsNaN(sacrificeValue.Item1) ? 1 : 1f - sacrificeValue.Item1 / 100f;
                    // Rebuilds the stock identify cost through reflection so the fee rows are
                    // appended after it instead of replacing it. A null result becomes an empty
                    // list.
                    var rows = new List<InventoryItemListElement>((List<InventoryItemListElement>)
                        AccessTools.Method(typeof(EnchantingUIController), "GetIdentifyCostForCategory").Invoke(null, new object[] { selectedStyle, items, catchRate })
                        ?? new List<InventoryItemListElement>());
                    rows.AddRange(CostRows(fee));
                    __instance.CostList.SetItems(rows.Cast<IListElement>().ToList());
                    // The button is only narrowed here: it stays disabled if the stock UI already
                    // disabled it, and it is disabled further when another selected biome has no
                    // configured cost (the prefix refuses those) or the fee cannot be paid.
                    __instance.MainButton.interactable = __instance.MainButton.interactable && missing == null && CanAfford(fee);
                    Append(__instance, lockNote + $" Identify fee: {PerItemAmount(unlock)} {DisplayName(unlock.Item)} per item, or unlock {biomeName} permanently for {unlock.Amount} {DisplayName(unlock.Item)}."
                        + (missing != null ? " No unlock cost configured for " + missing + " gear." : ""));
                }

                if (btn && unlocks.TryGetValue(biomeName, out var u))
                {
                    btn.gameObject.SetActive(true);
                    SetLabel(btn, $"Unlock {biomeName} ({u.Amount} {DisplayName(u.Item)})");
                    var single = new Dictionary<string, int> { { u.Item, u.Amount } };
                    btn.interactable = CanAfford(single);
                    // The listener is replaced on every refresh so that only one click handler,
                    // bound to the current biome and cost, is ever attached.
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() => DoUnlock(__instance, biome, single));
                }
                else if (btn) btn.gameObject.SetActive(false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"OnSelectedItemsChanged postfix failed: {ex}");
            }
        }

        private static void Append(SacrificeUI ui, string line)
        {
            if (ui.Explainer != null) ui.Explainer.text += "\n" + line;
        }

        private static void DoUnlock(SacrificeUI ui, Biome biome, Dictionary<string, int> cost)
        {
            try
            {
                if (!CanAfford(cost))
                {
                    if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return;
                }
                Pay(cost);
                // The key name is built from the biome name, so IsUnlockedByKey must build the
                // same name for the unlock to be found.
                ZoneSystem.instance.SetGlobalKey(KeyPrefix + BiomeName(biome));
                if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"{BiomeName(biome)} identification unlocked for this world.");
                Plugin.Log.LogInfo($"Unlocked identify for {BiomeName(biome)} (paid {string.Join(", ", cost.Select(kv => $"{kv.Value} {kv.Key}"))}).");
                // Re-running the stock refresh makes this postfix run again, so the UI shows the
                // biome as unlocked straight away.
                Traverse.Create(ui).Method("OnSelectedItemsChanged", Array.Empty<object>()).GetValue();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Unlock failed: {ex}");
            }
        }

        // Clone the panel's main button as a sibling so it matches the other enchanting
        // buttons instead of an unstyled engine default.
        private static Button GetUnlockButton(SacrificeUI ui)
        {
            // The cached button is reused per panel. A destroyed Unity object compares equal to
            // null, so a new button is cloned in its place.
            if (_unlockButtons.TryGetValue(ui, out var cached) && cached != null) return cached;
            try
            {
                if (ui.MainButton == null) return null;
                var go = UnityEngine.Object.Instantiate(ui.MainButton.gameObject, ui.MainButton.transform.parent, false);
                go.name = "DordarenUnlockTierButton";
                var nb = go.GetComponent<Button>();
                // Without this, clicking the clone would also fire the Identify action copied from
                // MainButton.
                nb.onClick = new Button.ButtonClickedEvent(); // drop the click handlers cloned from MainButton
                var rt = go.GetComponent<RectTransform>();
                var src = ui.MainButton.GetComponent<RectTransform>();
                // The clone is placed one button height plus 6 units above the Identify button.
                // For example, a 40-unit-tall button puts it 46 units higher.
                rt.anchoredPosition = src.anchoredPosition + new Vector2(0f, src.rect.height + 6f); // stack above Identify
                go.SetActive(false);
                _unlockButtons[ui] = nb;
                return nb;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not create unlock button: " + ex.Message);
                return null;
            }
        }

        private static void SetLabel(Button btn, string text)
        {
            // Checks for a legacy Text label first and falls back to TextMeshPro, so either kind
            // of button label works. Inactive children are included.
            var uiText = btn.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (uiText != null) { uiText.text = text; return; }
            var tmp = btn.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null) tmp.text = text;
        }
    }
}
