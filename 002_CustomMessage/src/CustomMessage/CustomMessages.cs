/*
 * Plugin entry point. On Awake it stores its logger and instance, applies the Harmony patches in
 * General, then binds the comma-separated messages setting. The patches read that setting through
 * Instance.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CustomMessage.Patches;

namespace CustomMessage
{
	[BepInPlugin(GUID, NAME, VERSION)]
	public class CustomMessages : BaseUnityPlugin
	{
		public const string GUID = "DraveZa.CustomMessage";
		public const string NAME = "Custom Message";
		public const string VERSION = "1.0.0";

		internal static ManualLogSource Logger { get; private set; }
		internal static Harmony Harmony { get; set; }

		public static CustomMessages Instance { get; private set; }
		public ConfigEntry<string> MessagesConfig { get; private set; }

		private void Awake()
		{
			Logger = base.Logger;
			// The static patch methods have no plugin reference, so they reach MessagesConfig
			// through this.
			Instance = this;

			Patch();

			// The value is kept as one string and split on commas by the patch, so no single
			// message can contain a comma.
			MessagesConfig = Config.Bind("General", "Messages", "Example Message 1,Example Message 2,You lost the game", "A list of messages that will be randomly picked to be displayed on the main menu; Seperate each entry by a comma");
			

			Logger.LogInfo($"{GUID} v{VERSION} has loaded!");
		}

		internal static void Patch()
		{
			// The Harmony instance is created once and reused by later Patch calls.
			if (Harmony == null)
			{
				Harmony = new Harmony(GUID);
			}

			Logger.LogDebug("Patching...");

			Harmony.PatchAll(typeof(General));

			Logger.LogDebug("Finished patching!");
		}
	}
}
