/*
 * Builds every IMGUI style the windows use, plus the small procedural textures behind them, for a
 * given window opacity. Build must run before any style field or Pill is used, because the fields
 * stay null until then. A rebuild destroys every texture from the previous build, clears the pill
 * cache and bumps generation, so any style or texture obtained earlier is stale afterwards. Every
 * texture helper records its result in made, so the theme alone owns those textures and frees
 * them.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot
{
	// Modern dark flight-computer look, drawn at runtime.
	public class Theme
	{
		public static readonly Color Accent = new Color(1f, 0.58f, 0.18f);
		public static readonly Color AccentDim = new Color(0.75f, 0.42f, 0.12f);
		public static readonly Color Text = new Color(0.92f, 0.93f, 0.95f);
		public static readonly Color Muted = new Color(0.6f, 0.64f, 0.7f);
		public static readonly Color Good = new Color(0.45f, 0.85f, 0.55f);
		public static readonly Color Bad = new Color(1f, 0.42f, 0.38f);
		public static readonly Color Info = new Color(0.45f, 0.75f, 1f);

		public GUIStyle window, titleBar, title, iconButton;
		public GUIStyle card, label, small, muted, value, header, status, statusBad, wrap;
		public GUIStyle button, primary, danger, toggleButton, tab, tabActive, stepper, check;
		public GUIStyle field, slider, thumb;
		public GUIStyle pill, telemetryLabel, telemetryValue;
		public GUIStyle logTime, logStep, logOk, logBad, logNote, logInfo;

		Font font;
		/// <summary>
		/// Starts at -1 so it cannot match any real alpha; the window null check in Build also
		/// forces the first build.
		/// </summary>
		float builtAlpha = -1f;
		// Textures the built styles reference; destroyed on every rebuild (the theme is rebuilt when
		// the alpha changes - otherwise each rebuild leaked a set of textures).
		readonly System.Collections.Generic.List<Texture2D> made = new System.Collections.Generic.List<Texture2D>();
		// Tinted pills are cached by colour instead of being rebuilt per entry, per frame.
		readonly System.Collections.Generic.Dictionary<Color, GUIStyle> pills = new System.Collections.Generic.Dictionary<Color, GUIStyle>();
		// Bumped on every rebuild so per-window texture caches know to regenerate.
		public int generation;

		// Pill style tinted per value.
		public GUIStyle Pill(Color c)
		{
			GUIStyle s;
			// Keyed by the exact Color value, so each distinct tint gets one style and one texture
			// until the next rebuild. The copy below needs pill, so Build must have run first.
			if (pills.TryGetValue(c, out s)) return s;
			s = new GUIStyle(pill);
			s.normal.background = Rounded(c, c, 5, 16, 16);
			pills[c] = s;
			return s;
		}

		public void Build(float alpha)
		{
			// Changes smaller than 0.005 are ignored. For example, going from 0.90 to 0.903 keeps
			// the current styles, while 0.91 rebuilds them.
			if (Mathf.Abs(alpha - builtAlpha) < 0.005f && window != null) return;
			builtAlpha = alpha;
			generation++;
			// The old textures must be freed before new ones are made, or each rebuild would leave
			// a full set alive. Cached pills point at those textures, so they are dropped as well.
			foreach (var t in made) if (t != null) UnityEngine.Object.Destroy(t);
			made.Clear();
			pills.Clear();
			if (font == null) font = GUI.skin.font;
			float pa = alpha;
			// Controls sit 0.1 more opaque than panels and are capped at 1. For example, alpha
			// 0.85 gives 0.95 and alpha 0.95 gives 1.
			float fa = Mathf.Clamp01(alpha + 0.1f); // solid fill for controls

			// The 8-px border matches the corner radius of 8 passed below, so nine-slice scaling
			// stretches only the middle and the corners keep their shape. The texture grows from
			// 16 to 18 px to fit two radii.
			window = new GUIStyle { padding = new RectOffset(10, 10, 6, 10), border = new RectOffset(8, 8, 8, 8), font = font };
			window.normal.background = Rounded(new Color(0.070f, 0.080f, 0.100f, pa), new Color(0.25f, 0.27f, 0.31f, Mathf.Clamp01(alpha + 0.1f)), 8);
			// Unity draws a focused window with onNormal, so copying the texture makes focused and
			// unfocused windows look alike.
			window.onNormal.background = window.normal.background;

			titleBar = new GUIStyle { padding = new RectOffset(0, 0, 2, 4) };
			title = Lbl(14, FontStyle.Bold, Text);
			iconButton = Btn(new Color(0.16f, 0.18f, 0.21f, fa), new Color(0.24f, 0.26f, 0.30f, fa), new Color(0.30f, 0.32f, 0.36f, fa), Text, 13);
			iconButton.fixedWidth = 26f;
			iconButton.fixedHeight = 22f;
			iconButton.padding = new RectOffset(0, 0, 0, 2);

			// The border of 6 matches radius 6, keeping the 16-px card texture's corners
			// unstretched.
			card = new GUIStyle { padding = new RectOffset(8, 8, 6, 8), margin = new RectOffset(0, 0, 3, 5), border = new RectOffset(6, 6, 6, 6) };
			card.normal.background = Rounded(new Color(0.13f, 0.15f, 0.18f, pa), new Color(0.20f, 0.22f, 0.26f, pa), 6);
			label = Lbl(12, FontStyle.Normal, Text);
			small = Lbl(11, FontStyle.Normal, Text);
			muted = Lbl(11, FontStyle.Normal, Muted);
			muted.wordWrap = true;
			value = Lbl(12, FontStyle.Bold, Text);
			value.alignment = TextAnchor.MiddleRight;
			header = Lbl(11, FontStyle.Bold, Accent);
			header.margin = new RectOffset(0, 0, 2, 2);
			status = Lbl(13, FontStyle.Normal, Good);
			status.wordWrap = true;
			statusBad = Lbl(13, FontStyle.Normal, Bad);
			statusBad.wordWrap = true;
			wrap = Lbl(12, FontStyle.Normal, Text);
			wrap.wordWrap = true;

			// Logbook text pieces.
			logTime = Lbl(11, FontStyle.Normal, Muted);
			logStep = Lbl(12, FontStyle.Bold, Text);
			logStep.wordWrap = true;
			logOk = Lbl(12, FontStyle.Normal, Good);
			logOk.wordWrap = true;
			logBad = Lbl(12, FontStyle.Bold, Bad);
			logBad.wordWrap = true;
			logNote = Lbl(11, FontStyle.Normal, Muted);
			logNote.wordWrap = true;
			logInfo = Lbl(12, FontStyle.Normal, Text);
			logInfo.wordWrap = true;

			var btnN = new Color(0.20f, 0.22f, 0.26f, fa);
			var btnH = new Color(0.27f, 0.30f, 0.35f, fa);
			var btnA = new Color(0.33f, 0.36f, 0.42f, fa);
			button = Btn(btnN, btnH, btnA, Text, 12);
			// Only the normal state is the accent darkened by 15% at control opacity. Hover and
			// active use the opaque Accent and AccentDim, whatever the alpha.
			primary = Btn(new Color(Accent.r * 0.85f, Accent.g * 0.85f, Accent.b * 0.85f, fa), Accent, AccentDim, Color.black, 14);
			primary.fontStyle = FontStyle.Bold;
			primary.fixedHeight = 32f;
			danger = Btn(new Color(0.65f, 0.18f, 0.16f, fa), new Color(0.80f, 0.24f, 0.21f, fa), new Color(0.50f, 0.12f, 0.10f, fa), Color.white, 14);
			danger.fontStyle = FontStyle.Bold;
			danger.fixedHeight = 30f;
			toggleButton = Btn(btnN, btnH, btnA, Text, 12);
			// When switched on, the button shows an accent fill with black text. The off states
			// come from Btn.
			toggleButton.onNormal.background = Solid(new Color(Accent.r, Accent.g, Accent.b, fa));
			toggleButton.onHover.background = Solid(new Color(1f, 0.68f, 0.30f, fa));
			toggleButton.onActive.background = toggleButton.onNormal.background;
			toggleButton.onNormal.textColor = toggleButton.onActive.textColor = toggleButton.onHover.textColor = Color.black;

			// The normal background is fully transparent, so an idle tab shows only its muted text
			// on the sidebar.
			tab = Btn(new Color(0, 0, 0, 0), new Color(0.20f, 0.22f, 0.26f, fa), new Color(0.25f, 0.27f, 0.31f, fa), Muted, 12);
			tab.alignment = TextAnchor.MiddleLeft;
			tab.padding = new RectOffset(10, 4, 0, 0);
			tab.fixedHeight = 30f;
			// tabActive starts as a copy of tab, so its pressed state stays the tab's. Only normal
			// and hover are replaced with the accent-edged texture.
			tabActive = new GUIStyle(tab);
			// The 4-px left border inherited from Btn covers the 3-px accent strip, so the strip
			// stays that width however wide the tab is.
			tabActive.normal.background = TabActiveTex(new Color(0.18f, 0.20f, 0.24f, fa));
			tabActive.hover.background = tabActive.normal.background;
			tabActive.normal.textColor = tabActive.hover.textColor = Text;
			tabActive.fontStyle = FontStyle.Bold;

			stepper = Btn(btnN, btnH, btnA, Text, 13);
			stepper.fixedWidth = 24f;
			stepper.fixedHeight = 20f;
			stepper.padding = new RectOffset(0, 0, 0, 1);

			// Checkbox toggle: a text button with a custom square box drawn to its left (no Unity toggle glyph).
			check = new GUIStyle { font = font, fontSize = 12, padding = new RectOffset(22, 0, 3, 3), margin = new RectOffset(0, 0, 2, 2) };
			check.normal.background = CheckTex(false);
			check.hover.background = CheckTex(false, true);
			check.onNormal.background = CheckTex(true);
			check.onHover.background = CheckTex(true, true);
			check.active.background = check.normal.background;
			check.onActive.background = check.onNormal.background;
			// The left border spans the whole 18-px texture width, so the box is never stretched
			// sideways across the label. With no top or bottom border, it is scaled to the
			// control's height.
			check.border = new RectOffset(18, 0, 0, 0);
			// A negative overflow shrinks the background rectangle by 1 px at the top and the
			// bottom.
			check.overflow = new RectOffset(0, 0, -1, -1); // the box sits just above the label
			check.normal.textColor = check.onActive.textColor = check.active.textColor = check.onHover.textColor = check.onNormal.textColor = check.hover.textColor = Text;
			check.wordWrap = true;

			// Built from the skin's text field so its text-editing settings carry over. Only the
			// look is replaced.
			field = new GUIStyle(GUI.skin.textField)
			{
				font = font,
				fontSize = 12,
				alignment = TextAnchor.MiddleCenter,
				fixedHeight = 20f,
				padding = new RectOffset(4, 4, 2, 2),
				border = new RectOffset(3, 3, 3, 3)
			};
			field.normal.background = field.hover.background = Rounded(new Color(0.05f, 0.06f, 0.07f, fa), new Color(0.30f, 0.32f, 0.36f, fa), 3);
			field.focused.background = Rounded(new Color(0.05f, 0.06f, 0.07f, fa), Accent, 3);
			field.normal.textColor = field.focused.textColor = field.hover.textColor = Text;

			slider = new GUIStyle { fixedHeight = 12f, margin = new RectOffset(4, 4, 6, 6), border = new RectOffset(2, 2, 2, 2) };
			// Rounded widens the size to at least 2r+2. With r = 2 that is 6, so the track texture
			// stays 12 by 6.
			slider.normal.background = Rounded(new Color(0.25f, 0.27f, 0.31f, fa), new Color(0.25f, 0.27f, 0.31f, fa), 2, 12, 6);
			thumb = new GUIStyle { fixedWidth = 12f, fixedHeight = 12f };
			// The 12-px circle texture matches the thumb's fixed 12 by 12 size exactly.
			thumb.normal.background = Circle(Accent);
			thumb.hover.background = Circle(new Color(1f, 0.70f, 0.35f));
			thumb.active.background = thumb.hover.background;

			// Header pills (BODY, VIA, ETA, Δv) + telemetry.
			pill = Lbl(11, FontStyle.Bold, Color.black);
			pill.alignment = TextAnchor.MiddleCenter;
			pill.padding = new RectOffset(7, 7, 2, 2);
			pill.border = new RectOffset(5, 5, 5, 5);
			pill.margin = new RectOffset(0, 6, 3, 0);
			// This background is only the accent default. Pill copies this style and gives each
			// copy its own tint.
			pill.normal.background = Rounded(Accent, Accent, 5, 16, 16);
			telemetryLabel = Lbl(10, FontStyle.Normal, Muted);
			telemetryLabel.alignment = TextAnchor.MiddleCenter;
			telemetryValue = Lbl(13, FontStyle.Bold, Text);
			telemetryValue.alignment = TextAnchor.MiddleCenter;
		}

		GUIStyle Lbl(int size, FontStyle fs, Color c)
		{
			var s = new GUIStyle { font = font, fontSize = size, fontStyle = fs, padding = new RectOffset(0, 0, 2, 2), margin = new RectOffset(0, 0, 1, 1) };
			s.normal.textColor = c;
			return s;
		}

		/// <summary>
		/// The corner radius of 4 matches the border of 4. The on states mirror the off states, so
		/// a plain button never changes look when used as a toggle.
		/// </summary>
		GUIStyle Btn(Color n, Color h, Color a, Color text, int size)
		{
			var s = new GUIStyle
			{
				font = font,
				fontSize = size,
				alignment = TextAnchor.MiddleCenter,
				padding = new RectOffset(8, 8, 4, 5),
				margin = new RectOffset(2, 2, 2, 2),
				border = new RectOffset(4, 4, 4, 4)
			};
			s.normal.background = Rounded(n, n, 4);
			s.hover.background = Rounded(h, h, 4);
			s.active.background = Rounded(a, a, 4);
			s.onNormal.background = s.normal.background;
			s.onHover.background = s.hover.background;
			s.onActive.background = s.active.background;
			s.normal.textColor = s.hover.textColor = s.active.textColor = text;
			s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = text;
			return s;
		}

		Texture2D Solid(Color c)
		{
			var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
			t.SetPixel(0, 0, c);
			t.Apply();
			// HideAndDontSave also keeps Unity's unused-asset sweep from freeing the texture, so
			// the destroy loop in Build is what releases it.
			t.hideFlags = HideFlags.HideAndDontSave;
			made.Add(t);
			return t;
		}

		// Rounded rectangle (border then fill) for the card/button look. Small textures with bilinear filtering.
		// Callers may pass a size; it is never smaller than the corner radius allows.
		Texture2D Rounded(Color fill, Color border, int r, int w = 16, int h = 16)
		{
			// The texture is widened so the two corner arcs never overlap. For example, r = 8
			// turns a requested 16 into 18.
			w = Math.Max(w, r * 2 + 2);
			h = Math.Max(h, r * 2 + 2);
			var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
			t.filterMode = FilterMode.Bilinear;
			t.wrapMode = TextureWrapMode.Clamp;
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					// cx and cy are the nearest point of the inner rectangle inset by r, so dist
					// is 0 in the middle and grows only near the corners and edges. With r = 4 and
					// w = 16, pixel (0,0) has dist 4.95 and outer -0.95, so it is transparent.
					// Pixel (0,8) has outer 0.5, giving an opaque border. Pixel (1,8) has outer
					// 1.5, giving fill.
					float cx = Mathf.Clamp(x + 0.5f, r, w - r);
					float cy = Mathf.Clamp(y + 0.5f, r, h - r);
					float dist = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
					float outer = r - dist; // > 0 inside shape
					Color c = outer > 1f ? fill : border;
					// Alpha ramps from 1 at outer ≥ 0.5 down to 0 at outer ≤ -0.5, which smooths
					// the curved edge.
					float alpha = Mathf.Clamp01(outer + 0.5f);
					// With r = 0, every pixel would get outer 0 and come out as half-transparent
					// border, so fill is forced instead.
					if (r == 0) { c = fill; alpha = 1f; }
					// The coverage is multiplied into the colour's own alpha, so translucent fills
					// stay translucent.
					t.SetPixel(x, y, new Color(c.r, c.g, c.b, c.a * alpha));
				}
			}
			t.Apply();
			t.hideFlags = HideFlags.HideAndDontSave;
			made.Add(t);
			return t;
		}

		// Sidebar tab background: orange left edge + card fill (stretches horizontally).
		Texture2D TabActiveTex(Color fill)
		{
			var t = new Texture2D(8, 8, TextureFormat.RGBA32, false);
			for (int y = 0; y < 8; y++)
				for (int x = 0; x < 8; x++)
					t.SetPixel(x, y, x < 3 ? Accent : fill);
			t.Apply();
			t.hideFlags = HideFlags.HideAndDontSave;
			made.Add(t);
			return t;
		}

		Texture2D Circle(Color c)
		{
			int s = 12;
			var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
			t.filterMode = FilterMode.Bilinear;
			for (int y = 0; y < s; y++)
			{
				for (int x = 0; x < s; x++)
				{
					// 5.5 is the centre of the 12-px grid. Alpha is 1 within 4.8 px of the centre
					// and fades to 0 at 5.8 px, so corner pixel (0,0), at 7.78 px, is transparent.
					float dist = Mathf.Sqrt((x - 5.5f) * (x - 5.5f) + (y - 5.5f) * (y - 5.5f));
					t.SetPixel(x, y, new Color(c.r, c.g, c.b, Mathf.Clamp01(5.8f - dist)));
				}
			}
			t.Apply();
			t.hideFlags = HideFlags.HideAndDontSave;
			made.Add(t);
			return t;
		}

		// Custom checkbox box: unchecked = dark square w/ border, checked = orange square with a black tick.
		Texture2D CheckTex(bool on, bool hover = false)
		{
			int w = 18, h = 18;
			var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
			t.filterMode = FilterMode.Bilinear;
			// When checked, the whole box is filled with Accent, so the hover border only shows on
			// an unchecked box.
			var border = on ? Accent : (hover ? new Color(0.35f, 0.38f, 0.44f) : new Color(0.25f, 0.27f, 0.31f));
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					Color c = new Color(0, 0, 0, 0); // transparent corners
					// This gives a 14 by 14 box at x 1–14 and y 2–15. Column 0, columns 15–17 and
					// rows 0, 1, 16 and 17 stay transparent.
					if (x >= 1 && x <= 14 && y >= 2 && y <= 15) // 14 px tall box, vertically centered
					{
						bool edge = x == 1 || x == 14 || y == 2 || y == 15;
						c = on ? Accent : (edge ? border : new Color(0.06f, 0.07f, 0.08f));
					}
					t.SetPixel(x, y, c);
				}
			}
			if (on)
			{
				// Black checkmark, ~2px thick: down-stroke then up-stroke.
				int[,] pts = { { 4, 9 }, { 5, 8 }, { 6, 7 }, { 7, 6 }, { 8, 7 }, { 9, 8 }, { 10, 9 }, { 11, 10 }, { 12, 11 } };
				for (int i = 0; i < pts.GetLength(0); i++)
					for (int k = 0; k < 2; k++)
						t.SetPixel(pts[i, 0], pts[i, 1] + k, Color.black);
			}
			t.Apply();
			t.hideFlags = HideFlags.HideAndDontSave;
			made.Add(t);
			return t;
		}
	}
}
