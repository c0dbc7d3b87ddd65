/*
 * Replaces DevMessageUI: the Start prefix picks a random configured message, and the Update prefix
 * shows it in every text each frame. Both skip the original methods.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CustomMessage.Patches
{
    internal class General
    {
	    private static string currentMessage = "";
		[HarmonyPatch(typeof(DevMessageUI), nameof(DevMessageUI.Start))]
		[HarmonyPrefix]
		private static bool Start(DevMessageUI __instance)
		{
			String[] messages = CustomMessages.Instance.MessagesConfig.Value.Split(',');
			// The upper bound is exclusive, so three entries give an index from 0 to 2. An empty
			// setting splits into one blank entry.
			currentMessage = messages[UnityEngine.Random.RandomRangeInt(0, messages.Length)];
			return false;
		}
		
		[HarmonyPatch(typeof(DevMessageUI), nameof(DevMessageUI.Update))]
		[HarmonyPrefix]
		private static bool Update(DevMessageUI __instance)
		{
			__instance.parent.SetActive(true);
			foreach (TextMeshProUGUI text in __instance.texts)
			{
				text.text = currentMessage;
			}

			return false;
		}
    }
}
