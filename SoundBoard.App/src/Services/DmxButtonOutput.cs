/*
 * Picks DMX button output: explicit settings win, Wi-Fi otherwise follows whether saved targets
 * exist under root, and USB defaults to the opposite of Wi-Fi.
 */
using SoundBoard.App.Models;
using System;

namespace SoundBoard.App.Services;

public static class DmxButtonOutput
{
 public static bool UsesUsb(AppSettings settings, string root) => settings.DmxButtonsUseUsb ?? !UsesWifi(settings, root);
 public static bool UsesWifi(AppSettings settings, string root) => settings.DmxButtonsUseWifi ?? new EspPlaybackTargets(root).Load().Length > 0;
 public static EspPlaybackTarget[] Targets(AppSettings settings, string root)
 {
  if (!UsesWifi(settings, root)) return [];
  var targets = new EspPlaybackTargets(root).Load();
  // Wi-Fi with no targets throws instead of returning empty.
  return targets.Length > 0 ? targets : throw new InvalidOperationException(DesktopText.Get("DMX_EditorNoSelection"));
 }
}
