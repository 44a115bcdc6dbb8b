/*
 * Limits which media buttons linked to a DMX timeline may play, reading buttons and limit through
 * delegates on every access and storing choices in AppSettings. A maximum of 0 means unlimited;
 * negative maxima count as 1. When linked buttons exceed the limit, only stored ids matching
 * exactly one linked button are enabled, and Choose writes those ids.
 */
using SoundBoard.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoundBoard.App.Services;

public sealed class DmxButtonAccess
{
 public const string LimitKey = "maxDmxButtons";
 public static string BlockedMessage => DesktopText.Get("Dmx_AssociationLimitReached");
 public DmxButtonAccess(Func<IEnumerable<MediaButton>> buttons, Func<bool> unlimited, AppSettings settings)
 : this(buttons, () => unlimited() ? 0 : 1, settings) { }
 public DmxButtonAccess(Func<IEnumerable<MediaButton>> buttons, Func<int> maximum, AppSettings settings)
 { _buttons = buttons; _maximum = maximum; _settings = settings; }
 readonly Func<IEnumerable<MediaButton>> _buttons;
 readonly Func<int> _maximum;
 readonly AppSettings _settings;
 public List<MediaButton> Linked => _buttons().Where(b => b.ButtonType == MediaButtonType.MediaButton && b.DmxTimelineId is not null).Distinct().ToList();
 public int Maximum
 {
  get
  {
   var value = _maximum();
   return value < 0 ? 1 : value;
  }
 }
 public bool Unlimited => Maximum == 0;
 public List<MediaButton> EnabledButtons
 {
  get
  {
   var linked = Linked;
   if (Unlimited || linked.Count <= Maximum) return linked;
   // EnabledDmxButtonIds wins; FreeDmxButtonId is used only when that list is empty.
   List<Guid> ids = _settings.EnabledDmxButtonIds.Count > 0 ? _settings.EnabledDmxButtonIds : _settings.FreeDmxButtonId is { } freeId ? [freeId] : [];
   return ids.Distinct().Take(Maximum).Select(id => linked.Where(b => b.Id == id).ToList()).Where(v => v.Count == 1).Select(v => v[0]).ToList();
  }
 }
 public MediaButton? FreeButton
 {
  get
  {
   var linked = Linked; var free = linked.Where(b => _settings.FreeDmxButtonId is { } id && b.Id == id).ToArray();
   // The stored free id must match one linked button; otherwise a sole linked button counts as
   // free.
   return free.Length == 1 ? free[0] : linked.Count == 1 ? linked[0] : null;
  }
 }
 public bool CanPlay(MediaButton button) => button.DmxTimelineId is not null && EnabledButtons.Contains(button);
 /// <summary>
 /// Already linked buttons always pass, so only new links count against the limit.
 /// </summary>
 public bool CanAssign(MediaButton button) => Unlimited || button.DmxTimelineId is not null || Linked.Count < Maximum;
 public void Choose(MediaButton button) => Choose([button]);
 public void Choose(IEnumerable<MediaButton> buttons)
 {
  var values = buttons.Distinct().ToList();
  if (values.Count == 0 || !Unlimited && values.Count > Maximum || values.Any(button => !Linked.Contains(button) || Linked.Count(b => b.Id == button.Id) != 1)) throw new InvalidOperationException(DesktopText.Get("UI_Select_a_unique_linked_button_1f3f4066"));
  _settings.EnabledDmxButtonIds = values.Select(b => b.Id).ToList();
  // The first chosen button also becomes the free one.
  _settings.FreeDmxButtonId = values[0].Id;
 }
}
