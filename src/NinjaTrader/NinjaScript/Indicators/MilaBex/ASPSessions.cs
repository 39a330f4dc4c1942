/*
 * Shades the chart background and can draw high/low rectangles for up to four clock-time sessions,
 * each measured in its own reference time zone, and shows nothing until the license check passes.
 * OnStateChange sets defaults, then at DataLoaded captures the platform time zone, builds
 * translucent brushes, starts license polling and subscribes to license changes; at Terminated it
 * undoes that and frees text resources. OnBarUpdate converts each bar time into every session's
 * zone, paints or clears the background on session entry and exit, and lets HandleBox grow one
 * rectangle per session occurrence. OnRender draws either a license notice or a trial countdown
 * label, stacking labels through a chart-keyed registry kept in AppDomain data. Boolean license
 * properties act as buttons whose setters import, copy or remove license data.
 */
using System;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using SharpDX.DirectWrite;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;

//This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators.MilaBex
{
	using Strings = global::App.Activation.Strings;
	using LicenseManager = global::App.Activation.LicenseManager;
	using LicenseService = global::App.Activation.LicenseService;
	using OnlineLease = global::App.Activation.OnlineLease;

	[CategoryOrder("0. Lizenz", 5)]
	[CategoryOrder("0. License", 6)]
	[CategoryOrder("Session 1", 20)]
	[CategoryOrder("Session 2", 30)]
	[CategoryOrder("Session 3", 40)]
	[CategoryOrder("Session 4", 50)]
	[CategoryOrder("Allgemeine Einstellungen", 60)]
	[CategoryOrder("General settings", 61)]
	public class ASPSessions : Indicator
	{
		/// <summary>
		/// Per-session box state, indexed 1 to 4 by HandleBox, so slot 0 stays unused; rangeActive
		/// holds whether the previous bar was inside the session, which marks the first bar of a
		/// new occurrence.
		/// </summary>
		private readonly bool[] rangeActive = new bool[5]; // Box-Zustand je Sitzung (1..4)
		private readonly double[] boxHigh = new double[5];
		private readonly double[] boxLow = new double[5];
		/// <summary>
		/// Time of the first in-session bar, used as the rectangle's left edge for the whole
		/// occurrence.
		/// </summary>
		private readonly DateTime[] boxStartTime = new DateTime[5];
		/// <summary>
		/// The tag joins the session index and the start bar time to the second, so each occurrence
		/// gets its own rectangle while later bars of the same occurrence redraw that one object.
		/// </summary>
		private readonly string[] boxTag = new string[5];

		// Hintergrund-Zustand je Sitzung, in OnBarUpdate gepflegt
		private bool sessionActive1, sessionActive2, sessionActive3, sessionActive4;

		/// <summary>
		/// Defaults are assigned at SetDefaults; per-run resources and the license subscription are
		/// set up at DataLoaded and released at Terminated.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description = Strings.IndicatorDesc;
				Name = "ASPSessions";
				// With OnBarClose, Time[0], High[0] and Low[0] in OnBarUpdate describe the bar
				// that just closed.
				Calculate = Calculate.OnBarClose;
				IsOverlay = true;
				DisplayInDataBox = false;
				DrawOnPricePanel = true;
				DrawHorizontalGridLines = true;
				DrawVerticalGridLines = true;
				PaintPriceMarkers = true;
				ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
				IsSuspendedWhileInactive = true;
				
				// Default Time Range #1
				EnableTimeRange1 = true;
				// Only the TimeOfDay of these parsed values is used later, so the date part that
				// DateTime.Parse fills in has no effect.
				RefTimeZone1 = SessionTimeZone.Tokyo;
				StartTime1 = DateTime.Parse("09:00", System.Globalization.CultureInfo.InvariantCulture);
				EndTime1 = DateTime.Parse("15:00", System.Globalization.CultureInfo.InvariantCulture);
				TimeRange1Color = Brushes.LightBlue;
				TimeRange1Opacity = 30;
				// Default Time Range #2
				EnableTimeRange2 = true;
				RefTimeZone2 = SessionTimeZone.London;
				StartTime2 = DateTime.Parse("08:00", System.Globalization.CultureInfo.InvariantCulture);
				EndTime2 = DateTime.Parse("16:30", System.Globalization.CultureInfo.InvariantCulture);
				TimeRange2Color = Brushes.LightGreen;
				TimeRange2Opacity = 30;
				// Default Time Range #3
				EnableTimeRange3 = true;
				RefTimeZone3 = SessionTimeZone.NewYork;
				StartTime3 = DateTime.Parse("09:30", System.Globalization.CultureInfo.InvariantCulture);
				EndTime3 = DateTime.Parse("16:00", System.Globalization.CultureInfo.InvariantCulture);
				TimeRange3Color = Brushes.LightCoral;
				TimeRange3Opacity = 30;
				// Default Time Range #4
				EnableTimeRange4 = false;
				// Range 4 uses the chart zone and 00:00 to 00:00; since start equals end,
				// IsInTimeRange matches only bars stamped exactly at midnight.
				RefTimeZone4 = SessionTimeZone.Chart;
				StartTime4 = DateTime.Parse("00:00", System.Globalization.CultureInfo.InvariantCulture);
				EndTime4 = DateTime.Parse("00:00", System.Globalization.CultureInfo.InvariantCulture);
				TimeRange4Color = Brushes.LightYellow;
				TimeRange4Opacity = 30;
				ColorAllPanels = false;
				
				// Boxes are off by default; HandleBox checks only these flags, not
				// EnableTimeRangeN.
				ShowBox1 = false;
				ShowBox2 = false;
				ShowBox3 = false;
				ShowBox4 = false;
			}
			else if (State == State.DataLoaded)
			{
				// Chart-Zeitzone aus den globalen Optionen (Einstellungen - Allgemein - Zeit)
				chartTimeZoneInfo = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo;
				// Brushes are built once here from the current color and opacity properties;
				// OnBarUpdate only reuses them.
				UpdateOpacityBrushes();
				// Reset so OnRender draws again if this instance reaches DataLoaded after an
				// earlier Terminated.
				terminated = false;
				LicenseManager.StartPolling();
				// The flag keeps the handler from being attached twice to the Changed event when
				// DataLoaded runs again.
				if (!licenseHandlerAttached)
				{
					LicenseManager.Changed += DispatchLicenseRefresh;
					licenseHandlerAttached = true;
				}
				// Without a license, status and the device request summary go to the output
				// window, and the license window is posted to the chart's dispatcher because this
				// state handler does not run as a UI callback.
				if (!LicenseManager.AllowRun)
				{
					Print("ASPSessions: " + LicenseManager.StatusMessage + Strings.Localize(
						"  Geräte-Anforderung (in den Indikator-Einstellungen):\n",
						"  Device request (in the indicator settings):\n") + LicenseService.GetHardwareSummary());
					// The license window opens once per process, on the chart's dispatcher.
					if (ChartControl != null) ChartControl.Dispatcher.InvokeAsync(() => global::App.Activation.LicenseWindow.OpenLicenseWindow(Window.GetWindow(ChartControl), true));
				}
			}
			else if (State == State.Terminated)
			{
				// Set first so any OnRender call arriving during or after cleanup returns before
				// touching the disposed text formats.
				terminated = true;
				if (licenseHandlerAttached)
				{
					LicenseManager.Changed -= DispatchLicenseRefresh;
					licenseHandlerAttached = false;
				}
				// Both TextFormat objects are created lazily in the render methods and hold
				// DirectWrite resources, so they are disposed here and nulled to allow recreation.
				if (trialFormat != null) { trialFormat.Dispose(); trialFormat = null; }
				if (licenseNoticeFormat != null) { licenseNoticeFormat.Dispose(); licenseNoticeFormat = null; }
				// Frees this indicator's line in the shared notice registry so other labels on the
				// chart move down.
				ReleaseTrialHint();
			}
		}

		/// <summary>
		/// The license gate runs before the series check and clears any brush already set, so a
		/// revoked license leaves no new shading.
		/// </summary>
		protected override void OnBarUpdate()
		{
			// LIZENZ: ohne Freigabe nichts färben
			if (!LicenseManager.AllowRun)
			{
				if (BackBrush != null) BackBrush = null;
				if (BackBrushAll != null) BackBrushAll = null;
				return;
			}
			
			// Only the primary bar series drives sessions and boxes.
			if (BarsInProgress != 0) return;
			
			// Compute active state for each enabled range and paint/clear on entry/exit
			if (EnableTimeRange1)
			{
				// Comparing the stored state with the new one detects transitions: e.g. London
				// 08:00–16:30, bar at 07:55 gives false, bar at 08:00 gives true and paints.
				bool prev = sessionActive1;
				sessionActive1 = IsInTimeRange(GetTimeInZone(Time[0], RefTimeZone1), StartTime1, EndTime1);
				if (sessionActive1 && !prev) PaintChartBackground(time1SolidBrush);
				else if (!sessionActive1 && prev) ClearChartBackground();
			}
			if (EnableTimeRange2)
			{
				bool prev = sessionActive2;
				sessionActive2 = IsInTimeRange(GetTimeInZone(Time[0], RefTimeZone2), StartTime2, EndTime2);
				if (sessionActive2 && !prev) PaintChartBackground(time2SolidBrush);
				else if (!sessionActive2 && prev) ClearChartBackground();
			}
			if (EnableTimeRange3)
			{
				bool prev = sessionActive3;
				sessionActive3 = IsInTimeRange(GetTimeInZone(Time[0], RefTimeZone3), StartTime3, EndTime3);
				if (sessionActive3 && !prev) PaintChartBackground(time3SolidBrush);
				else if (!sessionActive3 && prev) ClearChartBackground();
			}
			// After these checks the block below repaints the lowest-numbered active session on
			// every bar, so a clear from one session's exit is overridden when another session is
			// still active, and on overlap session 1 wins over 2, 3 and 4.
			if (EnableTimeRange4)
			{
				bool prev = sessionActive4;
				sessionActive4 = IsInTimeRange(GetTimeInZone(Time[0], RefTimeZone4), StartTime4, EndTime4);
				if (sessionActive4 && !prev) PaintChartBackground(time4SolidBrush);
				else if (!sessionActive4 && prev) ClearChartBackground();
			}
			
			// Keep brush while active
			if (sessionActive1 && EnableTimeRange1) PaintChartBackground(time1SolidBrush);
			else if (sessionActive2 && EnableTimeRange2) PaintChartBackground(time2SolidBrush);
			else if (sessionActive3 && EnableTimeRange3) PaintChartBackground(time3SolidBrush);
			else if (sessionActive4 && EnableTimeRange4) PaintChartBackground(time4SolidBrush);
			
			// Handle rectangle boxes for each time range
			HandleTimeRangeBox();
		}
		
		/// <summary>
		/// Boxes are handled for all four sessions regardless of EnableTimeRangeN; a box draws
		/// whenever its ShowBox flag is set.
		/// </summary>
		private void HandleTimeRangeBox()
		{
			HandleBox(1, ShowBox1, RefTimeZone1, StartTime1, EndTime1, TimeRange1Color, TimeRange1Opacity);
			HandleBox(2, ShowBox2, RefTimeZone2, StartTime2, EndTime2, TimeRange2Color, TimeRange2Opacity);
			HandleBox(3, ShowBox3, RefTimeZone3, StartTime3, EndTime3, TimeRange3Color, TimeRange3Opacity);
			HandleBox(4, ShowBox4, RefTimeZone4, StartTime4, EndTime4, TimeRange4Color, TimeRange4Opacity);
		}
		
		/// <summary>
		/// On the first in-session bar a new box starts with a fresh tag; each later in-session bar
		/// widens high and low and redraws the same tag out to the current bar. After the session
		/// ends the last rectangle remains on the chart.
		/// </summary>
		private void HandleBox(int idx, bool show, SessionTimeZone zone, DateTime start, DateTime end, Brush color, int opacity)
		{
			// Turning the box off resets the state, so turning it back on mid-session starts a new
			// rectangle from that bar.
			if (!show) { rangeActive[idx] = false; return; }
			bool now = IsInTimeRange(GetTimeInZone(Time[0], zone), start, end);
			if (now && !rangeActive[idx])
			{
				// Box beginnt am ersten Bar innerhalb der Sitzung
				boxStartTime[idx] = Time[0];
				boxHigh[idx] = High[0];
				boxLow[idx] = Low[0];
				// The tag is built from idx and Time[0] formatted to seconds.
				boxTag[idx] = "ASPSESSIONS_BOX_" + idx + "_" +
					Time[0].ToString("yyyyMMddHHmmss");
			}
			if (now)
			{
				// On the first bar these Max/Min calls compare the value with itself and change
				// nothing.
				boxHigh[idx] = Math.Max(boxHigh[idx], High[0]);
				boxLow[idx] = Math.Min(boxLow[idx], Low[0]);
				int drawOpacity = opacity;
				// Clamped to 0–100 because this value goes straight to Draw.Rectangle as the area
				// opacity.
				if (drawOpacity < 0) drawOpacity = 0; else if (drawOpacity > 100) drawOpacity = 100;
				// Drawing again with an existing tag replaces that object; false disables auto
				// scale, and the same brush is used for outline and fill.
				Rectangle box = Draw.Rectangle(this, boxTag[idx],
					false, boxStartTime[idx], boxHigh[idx], Time[0], boxLow[idx],
					color, color, drawOpacity);
				// The outline stroke is 2 pixels wide in the session color.
				if (box != null) box.OutlineStroke = new Stroke(color, 2);
			}
			rangeActive[idx] = now;
		}
		
		// Pure clock-time membership (time zone already resolved)
		private bool IsInTimeRange(DateTime current, DateTime start, DateTime end)
		{
			// Only clock time is compared, so the session repeats every calendar day, weekends
			// included.
			TimeSpan t = current.TimeOfDay;
			TimeSpan s = start.TimeOfDay;
			TimeSpan e = end.TimeOfDay;
			// Normal window, both ends inclusive; when start equals end only that exact minute
			// matches.
			if (s <= e) return t >= s && t <= e;
			// Window crossing midnight: with 22:00–02:00, 23:30 and 01:00 are inside, 12:00 is
			// outside.
			return t >= s || t <= e;
		}
		
		// The TimeZoneInfo for a session zone (null = chart zone)
		private TimeZoneInfo GetZoneInfo(SessionTimeZone tz)
		{
			// Windows time zone IDs; SessionTimeZone.Chart and any value not listed map to null,
			// meaning no conversion.
			switch (tz)
			{
				case SessionTimeZone.NewYork:  return ZoneInfo("Eastern Standard Time");
				case SessionTimeZone.Chicago:  return ZoneInfo("Central Standard Time");
				case SessionTimeZone.London:   return ZoneInfo("GMT Standard Time");
				case SessionTimeZone.Frankfurt:return ZoneInfo("W. Europe Standard Time");
				case SessionTimeZone.Tokyo:    return ZoneInfo("Tokyo Standard Time");
				case SessionTimeZone.Sydney:   return ZoneInfo("AUS Eastern Standard Time");
				case SessionTimeZone.Utc:      return TimeZoneInfo.Utc;
				default: return null; // Chart zone already applied by the platform
			}
		}
		
		/// <summary>
		/// Returns null when the ID is unknown on this machine, which makes GetTimeInZone fall back
		/// to the unconverted bar time.
		/// </summary>
		private static TimeZoneInfo ZoneInfo(string id)
		{
			try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
			catch { return null; }
		}
		
		// Session time of bar time t in the selected zone
		private DateTime GetTimeInZone(DateTime t, SessionTimeZone tz)
		{
			TimeZoneInfo target = GetZoneInfo(tz);
			// No conversion when the target is null, the chart zone is missing or both zones are
			// equal. Example: chart zone Central, London session, bar 02:00 in winter becomes
			// 08:00 UTC and 08:00 London time.
			if (target == null || chartTimeZoneInfo == null || target.Equals(chartTimeZoneInfo)) return t; // identical zone
			try
			{
				// Kind is forced to Unspecified because ConvertTimeToUtc throws when a Local or
				// Utc time is paired with a different source zone; times inside a daylight-saving
				// gap still throw and fall to the catch.
				DateTime utc = TimeZoneInfo.ConvertTimeToUtc(
					DateTime.SpecifyKind(t, DateTimeKind.Unspecified), chartTimeZoneInfo);
				return TimeZoneInfo.ConvertTimeFromUtc(utc, target);
			}
			catch { return t; } // conversion failed -> leave unchanged
		}
		
		// Chart-Zeitzone (aus NinjaTrader.Core.Globals.GeneralOptions, in State.DataLoaded gesetzt)
		private TimeZoneInfo chartTimeZoneInfo;
		
		// True once the indicator has been terminated: suppress rendering
		private bool terminated;
		
		// Pre-computed translucent brushes (built in State.DataLoaded)
		private SolidColorBrush time1SolidBrush, time2SolidBrush, time3SolidBrush, time4SolidBrush;
		
		// Textformat für den Testhinweis
		private TextFormat trialFormat;
		
		// Textformat für den Lizenzhinweis
		private TextFormat licenseNoticeFormat;

		// Chart, in dessen Hinweis-Registry dieser Indikator eine Zeile belegt
		private object ownerChartControl;

		/// <summary>
		/// AppDomain data key for the notice registry; every indicator reading the same key shares
		/// one registry.
		/// </summary>
		private const string TrialHintSlotKey = "MilaBex.TrialHintSlots.v1";

		/// <summary>
		/// ColorAllPanels picks BackBrushAll, which shades every panel for the current bar, instead
		/// of BackBrush for this indicator's panel only.
		/// </summary>
		private void PaintChartBackground(SolidColorBrush solidBrush)
		{
			if (ColorAllPanels) BackBrushAll = solidBrush;
			else BackBrush = solidBrush;
		}

		/// <summary>
		/// Clears whichever background property PaintChartBackground sets, so ColorAllPanels has to
		/// stay the same between the two calls.
		/// </summary>
		private void ClearChartBackground()
		{
			if (ColorAllPanels) BackBrushAll = null;
			else BackBrush = null;
		}
		
		/// <summary>
		/// Alpha is 255 × opacity / 100 in integer math, e.g. opacity 30 gives 76; each brush is
		/// frozen so it cannot change after creation and can be used from other threads.
		/// </summary>
		private void UpdateOpacityBrushes()
		{
			Color c1 = ((SolidColorBrush)TimeRange1Color).Color; c1.A = (byte)(255 * TimeRange1Opacity / 100); time1SolidBrush = new SolidColorBrush(c1); time1SolidBrush.Freeze();
			Color c2 = ((SolidColorBrush)TimeRange2Color).Color; c2.A = (byte)(255 * TimeRange2Opacity / 100); time2SolidBrush = new SolidColorBrush(c2); time2SolidBrush.Freeze();
			Color c3 = ((SolidColorBrush)TimeRange3Color).Color; c3.A = (byte)(255 * TimeRange3Opacity / 100); time3SolidBrush = new SolidColorBrush(c3); time3SolidBrush.Freeze();
			Color c4 = ((SolidColorBrush)TimeRange4Color).Color; c4.A = (byte)(255 * TimeRange4Opacity / 100); time4SolidBrush = new SolidColorBrush(c4); time4SolidBrush.Freeze();
		}
		
		/// <summary>
		/// The terminated check comes first; with no license only the notice is drawn and the trial
		/// label is skipped.
		/// </summary>
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			if (terminated) return;
			base.OnRender(chartControl, chartScale);
			if (!LicenseManager.AllowRun)
			{
				RenderLicenseNotice("ASPSessions · " + LicenseManager.StatusMessage +
					Strings.Localize("\nLizenz: in den Einstellungen des Indikators (Eigenschaften).",
						"\nLicense: in the indicator settings (properties)."), false);
				return;
			}
			RenderTrialNotice();
		}
		
		// Dezenter Testhinweis (nur während der Testphase):
		// kleines Etikett unten rechts im Panel, weiß auf halbdurchsichtigem Kasten.
		private void RenderTrialNotice()
		{
			// No trial date or an expired trial releases the registry line and draws nothing. Days
			// are rounded up: 1.2 days left shows "2 days left", 0.4 days shows the last-day text
			// in red.
			DateTime? until = LicenseManager.TrialUntilUtc;
			if (!until.HasValue || (until.Value - DateTime.UtcNow).TotalDays <= 0) { ReleaseTrialHint(); return; }
			if (RenderTarget == null || ChartPanel == null) return;
			int daysLeft = (int)Math.Ceiling((until.Value - DateTime.UtcNow).TotalDays);
			string sub = daysLeft <= 1
				? Strings.Localize("letzter Tag", "last day")
				: Strings.Localize("noch " + daysLeft + " Tage", daysLeft + " days left");
			string text = Strings.Localize("ASPSessions Testversion · ", "ASPSessions trial · ") + sub
				+ " · chart-tools.example";
			// Am letzten Tag rot hervorheben.
			bool warnRot = daysLeft <= 1;

			// Created once on first render and disposed at Terminated.
			if (trialFormat == null)
				trialFormat = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory,
					"Arial", SharpDX.DirectWrite.FontWeight.Normal,
					SharpDX.DirectWrite.FontStyle.Normal, 11f);
			const float pad = 5f;
			const float margin = 10f;
			// Layout width is the panel width minus 24 but at least 100, with height capped at 40
			// for a single line.
			using (SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(
				NinjaTrader.Core.Globals.DirectWriteFactory, text, trialFormat,
				Math.Max(100f, ChartPanel.W - 24f), 40f))
			{
				float w = layout.Metrics.Width;
				float h = layout.Metrics.Height;
				// Right-aligned: the text's right edge sits margin plus pad inside the panel edge.
				float x = ChartPanel.X + ChartPanel.W - w - margin - pad;
				int slot = ReserveTrialHint(false);
				// Slot 0 sits at the bottom and each higher slot moves up by the box height plus 4
				// px, e.g. text height 13 gives 13 + 10 + 4 = 27 px per slot.
				float y = ChartPanel.Y + ChartPanel.H - h - margin - pad - slot * (h + 2.0f * pad + 4.0f);
				// The Direct2D brushes are created per frame from WPF brushes and disposed right
				// after use.
				using (SharpDX.Direct2D1.Brush back = (warnRot ? System.Windows.Media.Brushes.DarkRed
					: System.Windows.Media.Brushes.Black).ToDxBrush(RenderTarget))
				{
					back.Opacity = warnRot ? 0.8f : 0.5f;
					RenderTarget.FillRectangle(new SharpDX.RectangleF(
						x - pad, y - pad, w + 2.0f * pad, h + 2.0f * pad), back);
				}
				using (SharpDX.Direct2D1.Brush textBrush = System.Windows.Media.Brushes.White.ToDxBrush(RenderTarget))
				{
					textBrush.Opacity = warnRot ? 1.0f : 0.85f;
					RenderTarget.DrawTextLayout(new SharpDX.Vector2(x, y), layout, textBrush);
				}
			}
		}

		// --- Mehrere Hinweiszeilen untereinander: eine Zeile pro MilaBex-Produkt auf dem Chart ---
		// Die Zeilenfolge ergibt sich aus der Sortierung der Produktnamen.
		private int ReserveTrialHint(bool aboutNote)
		{
			// The registry maps chart control to a table of product name to {panel, aboutNote};
			// only entries on the same panel with the same flag compete, and the ordinal sorted
			// index of this name becomes the slot. Any failure falls back to slot 0.
			try
			{
				if (ChartControl == null || ChartPanel == null) return 0;
				Hashtable root = TrialHintSlots();
				lock (root)
				{
					Hashtable list = root[ChartControl] as Hashtable;
					if (list == null) { list = new Hashtable(); root[ChartControl] = list; }
					// Remembered so ReleaseTrialHint can find the right chart after ChartControl
					// is gone.
					ownerChartControl = ChartControl;
					// Overwritten on every render, so the entry never duplicates and follows a
					// move to another panel.
					list["ASPSessions"] = new object[] { ChartPanel, aboutNote };
					List<string> names = new List<string>();
					foreach (DictionaryEntry e in list)
					{
						object[] v = e.Value as object[];
						// Panel match is by reference, so entries from different panels of one
						// chart do not stack together.
						if (v != null && v[0] == ChartPanel && (bool)v[1] == aboutNote) names.Add((string)e.Key);
					}
					names.Sort(StringComparer.Ordinal);
					return Math.Max(0, names.IndexOf("ASPSessions"));
				}
			}
			catch { return 0; }
		}

		private void ReleaseTrialHint()
		{
			try
			{
				// The owner is cleared before removal, so a second call, as from Terminated after
				// an expired trial, returns early.
				object chart = ownerChartControl; if (chart == null) return; ownerChartControl = null;
				Hashtable root = TrialHintSlots();
				lock (root)
				{
					Hashtable list = root[chart] as Hashtable; if (list == null) return;
					// The chart's table is removed once empty so the registry does not keep a
					// reference to a closed chart.
					list.Remove("ASPSessions"); if (list.Count == 0) root.Remove(chart);
				}
			}
			catch { }
		}

		private static Hashtable TrialHintSlots()
		{
			// Over AppDomain (not static) so a NinjaTrader strategy/indicator dll reload keeps one shared registry.
			AppDomain domain = AppDomain.CurrentDomain;
			// Locking on the AppDomain serializes lookup and creation, so two callers cannot each
			// create and store a separate table.
			lock (domain)
			{
				Hashtable m = domain.GetData(TrialHintSlotKey) as Hashtable;
				if (m == null) { m = new Hashtable(); domain.SetData(TrialHintSlotKey, m); }
				return m;
			}
		}

		// Lizenzhinweis: oben links, mit aboutNote unten rechts – weiß auf halbdurchsichtigem Kasten.
		private void RenderLicenseNotice(string text, bool aboutNote)
		{
			// aboutNote true puts the box bottom-right, false top-left; OnRender passes false.
			// Empty text draws nothing.
			if (RenderTarget == null || ChartPanel == null || string.IsNullOrEmpty(text)) return;
			if (licenseNoticeFormat == null)
				licenseNoticeFormat = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory,
					"Arial", SharpDX.DirectWrite.FontWeight.Bold,
					SharpDX.DirectWrite.FontStyle.Normal, 15f);
			const float pad = 8f;
			const float margin = 12f;
			// Up to 240 px high, so multi-line status text fits.
			using (SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(
				NinjaTrader.Core.Globals.DirectWriteFactory, text, licenseNoticeFormat,
				Math.Max(100f, ChartPanel.W - 24f), 240f))
			{
				float w = layout.Metrics.Width;
				float h = layout.Metrics.Height;
				float x = aboutNote
					? ChartPanel.X + ChartPanel.W - w - margin - pad
					: ChartPanel.X + margin;
				float y = aboutNote
					? ChartPanel.Y + ChartPanel.H - h - margin - pad
					: ChartPanel.Y + margin;
				using (SharpDX.Direct2D1.Brush back = System.Windows.Media.Brushes.Black.ToDxBrush(RenderTarget))
				{
					back.Opacity = 0.66f;
					RenderTarget.FillRectangle(new SharpDX.RectangleF(
						x - pad, y - pad, w + 2.0f * pad, h + 2.0f * pad), back);
				}
				using (SharpDX.Direct2D1.Brush textBrush = System.Windows.Media.Brushes.White.ToDxBrush(RenderTarget))
					RenderTarget.DrawTextLayout(new SharpDX.Vector2(x, y), layout, textBrush);
			}
		}

		// Imports a license file chosen by the user.
		private void AnzeigeLicenseImport()
		{
			// Posted to the current thread's dispatcher so the dialog opens after the property
			// setter has returned.
			Dispatcher.CurrentDispatcher.BeginInvoke(new Action(AnzeigeLicenseImportShow));
		}

		/// <summary>
		/// Latest message from an import, activation, copy or removal; shown in front of the
		/// license status and null until one of those runs.
		/// </summary>
		private string anzeigeLicenseStatus;

		private void AnzeigeLicenseImportShow()
		{
			try
			{
				using (OpenFileDialog dlg = new OpenFileDialog())
				{
					dlg.Filter = Strings.Localize(
						"ASPSessions-Lizenz (*.lic)|*.lic|Alle Dateien (*.*)|*.*",
						"ASPSessions license (*.lic)|*.lic|All files (*.*)|*.*");
					dlg.CheckFileExists = true;
					dlg.Title = Strings.Localize("ASPSessions-Lizenzdatei wählen",
						"Choose ASPSessions license file");
					// The status changes only when the user confirms a file; cancel leaves it as
					// it was.
					if (dlg.ShowDialog() == DialogResult.OK) anzeigeLicenseStatus = LicenseManager.ImportLicense(dlg.FileName).Message;
				}
			}
			catch (Exception ex) { anzeigeLicenseStatus = "Import fehlgeschlagen: " + ex.Message; }
		}

		/// <summary>
		/// Handler for LicenseManager.Changed; the work is marshalled to the chart's dispatcher,
		/// and the event is ignored while no chart is attached.
		/// </summary>
		private void DispatchLicenseRefresh()
		{
			NinjaTrader.Gui.Chart.ChartControl ct = ChartControl;
			if (ct == null) return;
			ct.Dispatcher.InvokeAsync(ApplyLicenseRefresh);
		}

		private void ApplyLicenseRefresh()
		{
			try
			{
				// On revocation all shading and this indicator's draw objects, including session
				// boxes, are removed; the invalidate triggers OnRender so the notice appears.
				if (!LicenseManager.AllowRun) { BackBrush = null; BackBrushAll = null; RemoveDrawObjects(); }
				if (ChartControl != null) ChartControl.InvalidateVisual();
			}
			catch { }
		}

		private bool licenseHandlerAttached;

		#region License UI
		/// <summary>
		/// XmlIgnore keeps this out of saved settings; the getter puts the last action message
		/// before the live status, joined by a dot separator.
		/// </summary>
		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_Status),
			Order = 1, GroupName = nameof(Strings.Grp_Lizenz))]
		[ReadOnly(true)]
		public string LicenseStatusText
		{
			get { return (anzeigeLicenseStatus != null ? anzeigeLicenseStatus + "  ·  " : "") + LicenseManager.StatusMessage; }
			set { }
		}

		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_OnlineKey),
			Description = nameof(Strings.Lic_OnlineKey_Desc), Order = 2, GroupName = nameof(Strings.Grp_Lizenz))]
		public string LicenseOnlineKey
		{
			get { return OnlineLease.MaskedKey; }
			set
			{
				// Blank input, text containing the mask bullet, or the unchanged masked key are
				// ignored, so saving the grid with the displayed mask does not trigger a new
				// activation.
				if (string.IsNullOrWhiteSpace(value) || value.IndexOf('•') >= 0 || value == OnlineLease.MaskedKey) return;
				anzeigeLicenseStatus = OnlineLease.Activate(value);
			}
		}

		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_Copy),
			Description = nameof(Strings.Lic_Copy_Desc), Order = 3, GroupName = nameof(Strings.Grp_Lizenz))]
		public bool LicenseCopyRequest
		{
			// The getter always returns false, so the checkbox acts as a button: ticking it calls
			// the setter with true, which runs the action once.
			get { return false; } // immer Schalter, nicht angehakt
			set
			{
				if (!value) return;
				try
				{
					// A clipboard failure is caught and reported through the status line rather
					// than thrown to the property grid.
					System.Windows.Clipboard.SetText(LicenseService.GetHardwareSummary());
					anzeigeLicenseStatus = Strings.Localize(
						"Geräte-Anforderung in die Zwischenablage kopiert.",
						"Device request copied to clipboard.");
				}
				catch (Exception ex) { anzeigeLicenseStatus = "Kopieren fehlgeschlagen: " + ex.Message; }
			}
		}

		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_MachineId),
			Description = nameof(Strings.Lic_MachineId_Desc), Order = 4, GroupName = nameof(Strings.Grp_Lizenz))]
		public string LicenseMachineId
		{
			get { return LicenseService.GetMachineId(); }
			set { }
		}

		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_Hardware),
			Description = nameof(Strings.Lic_Hardware_Desc), Order = 5, GroupName = nameof(Strings.Grp_Lizenz))]
		public string LicenseHardwareProof
		{
			get { return LicenseService.GetHardwareReport(); }
			set { }
		}

		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_Import),
			Description = nameof(Strings.Lic_Import_Desc), Order = 6, GroupName = nameof(Strings.Grp_Lizenz))]
		public bool LicenseImportTrigger
		{
			get { return false; } // immer Schalter, nicht angehakt
			// Only true starts the import; the dialog itself is posted to run later.
			set { if (value) AnzeigeLicenseImport(); }
		}

		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.Lic_OnlineRemove),
			Description = nameof(Strings.Lic_OnlineRemove_Desc), Order = 7, GroupName = nameof(Strings.Grp_Lizenz))]
		public bool LicenseOnlineRemove
		{
			get { return false; } // immer Schalter, nicht angehakt
			set
			{
				// Does nothing unless an online key is stored.
				if (!value || !OnlineLease.HasKey) return;
				OnlineLease.RemoveOnlineLicense();
				anzeigeLicenseStatus = OnlineLease.LastMessage;
			}
		}

		/// <summary>
		/// Hidden from the property grid and read-only in code.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public string LicenseStatus
		{
			get { return LicenseManager.StatusMessage; }
		}
		#endregion
		#region Properties
		/// <summary>
		/// Chooses between BackBrushAll and BackBrush in PaintChartBackground and
		/// ClearChartBackground.
		/// </summary>
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.ColorAllPanels),
			Description = nameof(Strings.ColorAllPanels_d), Order = 1, GroupName = nameof(Strings.Grp_General))]
		public bool ColorAllPanels
		{ get; set; }

		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EnableTimeRange1), Description = nameof(Strings.EnableTimeRange1_d), Order = 1, GroupName = nameof(Strings.Grp_Range1))]
		public bool EnableTimeRange1
		{ get; set; }

		/// <summary>
		/// Only the time of day is used; the date from the time editor is ignored by IsInTimeRange.
		/// </summary>
		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.StartTime1), Description = nameof(Strings.StartTime1_d), Order = 4, GroupName = nameof(Strings.Grp_Range1))]
		public DateTime StartTime1
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EndTime1), Description = nameof(Strings.EndTime1_d), Order = 5, GroupName = nameof(Strings.Grp_Range1))]
		public DateTime EndTime1
		{ get; set; }

		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange1Color), Description = nameof(Strings.TimeRange1Color_d), Order = 6, GroupName = nameof(Strings.Grp_Range1))]
		public Brush TimeRange1Color
		{ get; set; }

		/// <summary>
		/// Brush cannot be XML-serialized, so TimeRange1Color is XmlIgnore and this string form is
		/// what gets saved and restored.
		/// </summary>
		[Browsable(false)]
		public string TimeRange1ColorSerializable
		{
			get { return Serialize.BrushToString(TimeRange1Color); }
			set { TimeRange1Color = Serialize.StringToBrush(value); }
		}

		/// <summary>
		/// The Range attribute limits grid input; HandleBox still clamps the value before drawing.
		/// </summary>
		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange1Opacity), Description = nameof(Strings.TimeRange1Opacity_d), Order = 7, GroupName = nameof(Strings.Grp_Range1))]
		public int TimeRange1Opacity
		{ get; set; }
		
		#endregion
		
		#region Properties - Range 1
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.ShowBox1), Description = nameof(Strings.ShowBox1_d), Order = 2, GroupName = nameof(Strings.Grp_Range1))]
		public bool ShowBox1
		{ get; set; }
		
		/// <summary>
		/// The zone in which StartTime1 and EndTime1 are read; Chart means bar times are used
		/// unconverted.
		/// </summary>
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.RefTimeZone1), Description = nameof(Strings.RefTimeZone1_d), Order = 3, GroupName = nameof(Strings.Grp_Range1))]
		public SessionTimeZone RefTimeZone1
		{ get; set; }
		#endregion
		
		#region Properties - Range 2
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EnableTimeRange2), Description = nameof(Strings.EnableTimeRange2_d), Order = 1, GroupName = nameof(Strings.Grp_Range2))]
		public bool EnableTimeRange2
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.StartTime2), Description = nameof(Strings.StartTime2_d), Order = 4, GroupName = nameof(Strings.Grp_Range2))]
		public DateTime StartTime2
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EndTime2), Description = nameof(Strings.EndTime2_d), Order = 5, GroupName = nameof(Strings.Grp_Range2))]
		public DateTime EndTime2
		{ get; set; }

		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange2Color), Description = nameof(Strings.TimeRange2Color_d), Order = 6, GroupName = nameof(Strings.Grp_Range2))]
		public Brush TimeRange2Color
		{ get; set; }

		/// <summary>
		/// String form of TimeRange2Color used for saving, as for range 1.
		/// </summary>
		[Browsable(false)]
		public string TimeRange2ColorSerializable
		{
			get { return Serialize.BrushToString(TimeRange2Color); }
			set { TimeRange2Color = Serialize.StringToBrush(value); }
		}

		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange2Opacity), Description = nameof(Strings.TimeRange2Opacity_d), Order = 7, GroupName = nameof(Strings.Grp_Range2))]
		public int TimeRange2Opacity
		{ get; set; }
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.ShowBox2), Description = nameof(Strings.ShowBox2_d), Order = 2, GroupName = nameof(Strings.Grp_Range2))]
		public bool ShowBox2
		{ get; set; }
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.RefTimeZone2), Description = nameof(Strings.RefTimeZone2_d), Order = 3, GroupName = nameof(Strings.Grp_Range2))]
		public SessionTimeZone RefTimeZone2
		{ get; set; }
		#endregion
		
		#region Properties - Range 3
		
		/// <summary>
		/// Within each range group the Order values run Enable 1, ShowBox 2, zone 3, start 4, end
		/// 5, color 6, opacity 7.
		/// </summary>
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EnableTimeRange3), Description = nameof(Strings.EnableTimeRange3_d), Order = 1, GroupName = nameof(Strings.Grp_Range3))]
		public bool EnableTimeRange3
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.StartTime3), Description = nameof(Strings.StartTime3_d), Order = 4, GroupName = nameof(Strings.Grp_Range3))]
		public DateTime StartTime3
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EndTime3), Description = nameof(Strings.EndTime3_d), Order = 5, GroupName = nameof(Strings.Grp_Range3))]
		public DateTime EndTime3
		{ get; set; }

		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange3Color), Description = nameof(Strings.TimeRange3Color_d), Order = 6, GroupName = nameof(Strings.Grp_Range3))]
		public Brush TimeRange3Color
		{ get; set; }

		/// <summary>
		/// String form of TimeRange3Color used for saving, as for range 1.
		/// </summary>
		[Browsable(false)]
		public string TimeRange3ColorSerializable
		{
			get { return Serialize.BrushToString(TimeRange3Color); }
			set { TimeRange3Color = Serialize.StringToBrush(value); }
		}

		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange3Opacity), Description = nameof(Strings.TimeRange3Opacity_d), Order = 7, GroupName = nameof(Strings.Grp_Range3))]
		public int TimeRange3Opacity
		{ get; set; }
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.ShowBox3), Description = nameof(Strings.ShowBox3_d), Order = 2, GroupName = nameof(Strings.Grp_Range3))]
		public bool ShowBox3
		{ get; set; }
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.RefTimeZone3), Description = nameof(Strings.RefTimeZone3_d), Order = 3, GroupName = nameof(Strings.Grp_Range3))]
		public SessionTimeZone RefTimeZone3
		{ get; set; }
		#endregion
		
		#region Properties - Range 4
		
		/// <summary>
		/// Range 4 defaults to disabled in SetDefaults.
		/// </summary>
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EnableTimeRange4), Description = nameof(Strings.EnableTimeRange4_d), Order = 1, GroupName = nameof(Strings.Grp_Range4))]
		public bool EnableTimeRange4
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.StartTime4), Description = nameof(Strings.StartTime4_d), Order = 4, GroupName = nameof(Strings.Grp_Range4))]
		public DateTime StartTime4
		{ get; set; }

		[NinjaScriptProperty]
		[PropertyEditor("NinjaTrader.Gui.Tools.TimeEditorKey")]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.EndTime4), Description = nameof(Strings.EndTime4_d), Order = 5, GroupName = nameof(Strings.Grp_Range4))]
		public DateTime EndTime4
		{ get; set; }

		[NinjaScriptProperty]
		[XmlIgnore]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange4Color), Description = nameof(Strings.TimeRange4Color_d), Order = 6, GroupName = nameof(Strings.Grp_Range4))]
		public Brush TimeRange4Color
		{ get; set; }

		/// <summary>
		/// String form of TimeRange4Color used for saving, as for range 1.
		/// </summary>
		[Browsable(false)]
		public string TimeRange4ColorSerializable
		{
			get { return Serialize.BrushToString(TimeRange4Color); }
			set { TimeRange4Color = Serialize.StringToBrush(value); }
		}

		[NinjaScriptProperty]
		[Range(0, 100)]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.TimeRange4Opacity), Description = nameof(Strings.TimeRange4Opacity_d), Order = 7, GroupName = nameof(Strings.Grp_Range4))]
		public int TimeRange4Opacity
		{ get; set; }
		
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.ShowBox4), Description = nameof(Strings.ShowBox4_d), Order = 2, GroupName = nameof(Strings.Grp_Range4))]
		public bool ShowBox4
		{ get; set; }
		
		/// <summary>
		/// Defaults to the chart zone, so range 4 converts nothing unless this is changed.
		/// </summary>
		[NinjaScriptProperty]
		[Display(ResourceType = typeof(Strings), Name = nameof(Strings.RefTimeZone4), Description = nameof(Strings.RefTimeZone4_d), Order = 3, GroupName = nameof(Strings.Grp_Range4))]
		public SessionTimeZone RefTimeZone4
		{ get; set; }
		#endregion
	}
	
}
