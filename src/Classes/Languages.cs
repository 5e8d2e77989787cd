/*
 * Maps update steps, components, statuses and server states to display text, and switches the UI
 * language. ChangeLanguage sets the culture used by Localization and by the current thread, and
 * saves the choice to settings. Later lookups on that thread then return text in the new language.
 * Every lookup returns null for a value without a case, and callers must handle that.
 */
using System.Threading;
using System.Globalization;

namespace WELLELIN.Classes;

class Languages
{
	public static string CurrentLanguageCode
	{
		get;
		private set;
	}

	public static string ShortLanguageCode
	{
		get;
		private set;
	}

	public static void ChangeLanguage(string newLanguage)
	{
		CurrentLanguageCode = newLanguage;
		// Takes the first two characters, e.g. "en" from "en-US"; a code shorter than two
		// characters throws.
		ShortLanguageCode = newLanguage.Substring(0, 2);

		// GetCultureInfo throws for an unknown culture name before anything is saved, but the two
		// codes above are already set by then.
		Localization.Culture = CultureInfo.GetCultureInfo(newLanguage);
		Thread.CurrentThread.CurrentUICulture = Localization.Culture;

		Properties.Settings.Default.Language = newLanguage;
		Properties.Settings.Default.Save();
	}

	public static string LocalizeUpdateStep(UpdateStep step)
	{
		// Only UpdateGame has step text; the other steps and unknown values return null.
		if (step == UpdateStep.UpdateDotNet)
			return null;
		else if (step == UpdateStep.UpdateVCRedist)
			return null;
		else if (step == UpdateStep.UpdateLauncher)
			return null;
		else if (step == UpdateStep.UpdateGame)
			return Localization.UPDATE_GAME;
		return null;
	}

	public static string LocalizeUpdateComponent(UpdateComponent component)
	{
		// .NET, Webview2 and EQU8 are fixed strings, not taken from Localization.
		if (component == UpdateComponent.DotNet)
			return ".NET";
		else if (component == UpdateComponent.Webview2)
			return "Webview2";
		else if (component == UpdateComponent.VCRedist)
			return Localization.VCREDIST;
		else if (component == UpdateComponent.Launcher)
			return Localization.LAUNCHER;
		else if (component == UpdateComponent.Game)
			return Localization.GAME;
		else if (component == UpdateComponent.EQU8)
			return "EQU8";
		return null;
	}

	public static string LocalizeUpdateStepComponent(UpdateStep step)
	{
		if (step == UpdateStep.UpdateDotNet)
			return Localization.DOTNET;
		else if (step == UpdateStep.UpdateVCRedist)
			return Localization.VCREDIST;
		else if (step == UpdateStep.UpdateLauncher)
			return Localization.LAUNCHER;
		else if (step == UpdateStep.UpdateGame)
			return Localization.GAME;
		return null;
	}

	public static string LocalizeUpdateStatus(UpdateStatus status)
	{
		// Verifying maps to the checking text.
		if (status == UpdateStatus.Connecting)
			return Localization.STATUS_CONNECTING;
		else if (status == UpdateStatus.Fetching)
			return Localization.STATUS_FETCHING;
		else if (status == UpdateStatus.Cleaning)
			return Localization.STATUS_CLEANING;
		else if (status == UpdateStatus.Downloading)
			return Localization.STATUS_DOWNLOADING;
		else if (status == UpdateStatus.Verifying)
			return Localization.STATUS_CHECKING;
		else if (status == UpdateStatus.Extracting)
			return Localization.STATUS_EXTRACTING;
		else if (status == UpdateStatus.Installing)
			return Localization.STATUS_INSTALLING;
		else if (status == UpdateStatus.Updating)
			return Localization.STATUS_UPDATING;
		return null;
	}

	public static string LocalizeServerStatus(ServerStatus status)
	{
		if (status == ServerStatus.Unknown)
			return Localization.SERVER_STATUS_UNKNOWN;
		else if (status == ServerStatus.Live)
			return Localization.SERVER_STATUS_LIVE;
		else if (status == ServerStatus.Unstable)
			return Localization.SERVER_STATUS_UNSTABLE;
		else if (status == ServerStatus.Down)
			return Localization.SERVER_STATUS_DOWN;
		else if (status == ServerStatus.Maintenance)
			return Localization.SERVER_STATUS_MAINTENANCE;
		return null;
	}
}
