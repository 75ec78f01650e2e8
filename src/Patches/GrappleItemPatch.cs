/*
 * Replaces the challenge-item spawn for the local character when the mod is active and the Grapple
 * run setting is 1: a coroutine waits until the character is no longer passed out on the beach or
 * warping, then asks the network layer to give the grapple item. Give resolves a character from a
 * view ID and places the named item in its inventory or hand.
 */
using System.Collections;
using DontTouchTheGround.Network;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.Patches;

[AlwaysPatched]
[HarmonyPatch(typeof(Character), nameof(Character.TestSpawnChallengeItems))]
internal static class GrappleItemPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance)
    {
        if (!ModState.Active
            || !__instance.IsLocal
            || RunSettings.GetValue(RunSettings.SETTINGTYPE.Grapple, false) != 1)
        {
            return true;
        }

        __instance.StartCoroutine(GiveWhenUp(__instance));
        return false;
    }

    private static IEnumerator GiveWhenUp(Character character)
    {
        // Polls once per frame; if the character is destroyed meanwhile, the loop ends and nothing
        // is requested.
        while (character != null && (character.data.passedOutOnTheBeach > 0f || character.warping))
        {
            yield return null;
        }

        if (character != null)
        {
            DontTouchTheGroundNetwork.RequestGiveItem(character.refs.view.ViewID, RunSettings.GRAPPLE_MODE_ITEM);
        }
    }

    public static void Give(int characterViewID, string itemName)
    {
        PhotonView view = PhotonView.Find(characterViewID);
        Character character = view != null ? view.GetComponent<Character>() : null;

        // Unknown view IDs and characters without a player are dropped without a log.
        if (character == null || character.player == null)
        {
            return;
        }

        // Items are matched by GameObject name, and only the first match is given.
        foreach (Item item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
        {
            if (item == null || item.gameObject.name != itemName)
            {
                continue;
            }

            if (character.player.AddItem(item.itemID, null, out ItemSlot slot))
            {
                Plugin.Log.LogInfo($"[GrappleItem] {character.characterName}のインベントリに{itemName}を入れました(スロット{slot.itemSlotID + 1})。");
            }
            else
            {
                Plugin.Log.LogWarning($"[GrappleItem] {character.characterName}のインベントリに空きがないため、{itemName}を手に出します。");
                character.refs.items.SpawnItemInHand(itemName);
            }

            return;
        }

        Plugin.Log.LogWarning($"[GrappleItem] アイテム{itemName}が見つかりません。");
    }
}
