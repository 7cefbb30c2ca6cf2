using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts.Tables.Cmap;

// diagnostic: --fonts. Resolves each theme token via SystemFonts membership and renders
// shaped text to verify the embedded Newsreader/JetBrains Mono actually load from the
// avares:// assets.

namespace DalviZa.Desktop
{
    internal static class FontsDiagnostic
    {
        public static void Run()
        {
            Console.WriteLine("== --fonts diagnostic (resolved via SystemFonts membership + real renders) ==");

            foreach (var (token, stack) in Tokens)
            {
                // Font.Mono tokens skip the figure probe below because StartsWith also matches
                // Font.MonoMedium; only the sans and serif winners get their digits examined.
                var winner = WinnerOf(stack);
                Console.WriteLine($"{token,-24} stack: {stack}");
                Console.WriteLine($"{"",-24} resolved: {winner?.Name ?? "(nothing resolves — fallback face in use)"}");
                // A null winner means no entry in the stack passed its check, so there is no
                // family to probe.
                if (winner != null && !token.StartsWith("Font.Mono"))
                {
                    FigureProbe(winner);
                }
            }

            Console.WriteLine("\n== SF Pro candidate families actually installed ==");
            foreach (var fam in new[] { ".AppleSystemUIFont", "SF Pro Text", "SF Pro Display", "SF Pro", "Inter", "Helvetica Neue", "Arial" })
            {
                var found = FindSystemFamily(fam);
                Console.WriteLine($"{fam,-20} -> {(found != null ? found.Name + " (installed)" : "(not installed)")}");
            }
            Console.WriteLine($"\nSystemFonts total: {FontManager.Current.SystemFonts.Count}");

            Console.WriteLine("Embedded families probed by real render:");
            EmbeddedProbe("JetBrains Mono");
            EmbeddedProbe("JetBrains Mono Medium");
            EmbeddedProbe("Newsreader");
            EmbeddedProbe("Newsreader Light");
            EmbeddedProbe("Newsreader Medium");
            EmbeddedProbe("Newsreader Italic");
            EmbeddedProbe("Host Grotesk");

            Console.WriteLine("\n== FontFeature API surface (Avalonia " + typeof(FontFamily).Assembly.GetName().Version + ") ==");
            var ffType = typeof(FontFeature);
            // The FontFeature members are listed by reflection, so the output reflects whatever
            // Avalonia assembly is loaded at run time.
            Console.WriteLine("  FontFeature fields: " + string.Join(", ", ffType.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Select(f => f.FieldType.Name + " " + f.Name)));
            Console.WriteLine("  FontFeature props:  " + string.Join(", ", ffType.GetProperties().Select(pi => pi.PropertyType.Name + " " + pi.Name)));
            Console.WriteLine("  FontFeature ctors:  " + string.Join(", ", ffType.GetConstructors().Select(c => "(" + string.Join(", ", c.GetParameters().Select(pp => pp.ParameterType.Name + " " + pp.Name)) + ")")));
            try
            {
                // Parse is found and invoked by reflection so this still compiles and runs when
                // the method is absent; a throw inside it surfaces as an invocation exception,
                // unwrapped to its base message below.
                var parseMethod = ffType.GetMethods().FirstOrDefault(m => m.Name == "Parse" && m.IsStatic);
                if (parseMethod != null)
                {
                    var o = parseMethod.Invoke(null, new object[] { "tnum" });
                    Console.WriteLine("  FontFeature.Parse(\"tnum\") -> " + o);
                }
                else Console.WriteLine("  FontFeature.Parse: (absent)");
            }
            catch (Exception e) { Console.WriteLine("  FontFeature.Parse FAILED: " + e.GetBaseException().Message); }
            Console.WriteLine("  TextElement feature methods: " + string.Join(", ", typeof(Avalonia.Controls.Documents.TextElement).GetMethods().Where(m => m.Name.Contains("FontFeatures")).Select(m => m.Name)));

            Console.WriteLine("\n== Style tokens in the live theme (declared in App.axaml) ==");
            foreach (var (name, expect) in new[] {
                ("displayHero",   "Font.SerifDisplayLight 80pt"),
                ("title.page / h1", "Font.Serif 30pt"),
                ("title.section / h2", "Font.SansDisplay 17pt"),
                ("eyebrow / label / ui", "Font.Ui"),
                ("stat / quote",  "Font.Serif"),
                ("code",          "Font.Mono") })
                Console.WriteLine($"  {name,-22} → {expect}");
        }

        // Walk avares:// and named entries of a stack in order; the first one whose presence
        // check passes wins.
        private static FontFamily? WinnerOf(string stack)
        {
            foreach (var raw in stack.Split(','))
            {
                var tok = raw.Trim();
                // Empty pieces from stray commas are skipped, and "monospace" is a generic name
                // that is never looked up.
                if (tok == "" || tok == "monospace") continue;

                if (tok.StartsWith("avares://"))
                {
                    // "avares://File (Family)"
                    var paren = tok.IndexOf('(');
                    // An asset entry without "(Family)" has no family name to probe, so it is
                    // skipped rather than treated as a system name.
                    if (paren < 0) continue;
                    if (EmbeddedProbe(tok[(paren + 1)..].TrimEnd(')')) is FontFamily f) return f;
                    continue;
                }
                // Named entries count only when they appear in the enumerated SystemFonts, so a
                // name the platform would silently substitute still reads as unresolved.
                if (FindSystemFamily(tok) is FontFamily sys) return sys;
            }
            return null;
        }

        // Membership test on the font manager's enumerated SystemFonts; "$Default" maps to
        // FontFamily.Default.
        private static FontFamily? FindSystemFamily(string name)
        {
            // "$Default" always resolves, so any stack beginning with it, as Font.Ui and
            // Font.SansDisplay do, never reaches its later entries.
            if (name == "$Default") return FontFamily.Default;
            foreach (var f in FontManager.Current.SystemFonts)
                if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        // Render the ten digits with the embedded family by asset URI: a non-positive width
        // means the face did not load.
        private static FontFamily? EmbeddedProbe(string familyName)
        {
            try
            {
                // The family is addressed by asset folder plus "#Name"; a misspelled name
                // typically yields a fallback or empty render rather than an exception, hence the
                // width check.
                var tf = new Typeface(new FontFamily($"avares://DalviZa.Desktop/Assets/Fonts/#{familyName}"),
                                      FontStyle.Normal, FontWeight.Regular, FontStretch.Normal);
                var ft = new FormattedText("0123456789", System.Globalization.CultureInfo.InvariantCulture,
                                           FlowDirection.LeftToRight, tf, 20, Brushes.Black);
                var w = ft.WidthIncludingTrailingWhitespace;
                // A zero width is taken as the face not loading; a positive width does not by
                // itself prove the embedded face, rather than a fallback, was used, so the face
                // found must also carry the family's name.
                if (w <= 0) { Console.WriteLine($"  embedded {familyName,-22} renders empty (not loaded)"); return null; }
                if (!FontManager.Current.TryGetGlyphTypeface(tf, out var face) || !face.FamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase))
                { Console.WriteLine($"  embedded {familyName,-22} renders with a fallback face (not loaded)"); return null; }
                Console.WriteLine($"  embedded {familyName,-22} OK: 10 digits = {w:F1}px at 20pt");
                return tf.FontFamily;
            }
            catch (Exception e)
            {
                Console.WriteLine($"  embedded {familyName,-22} FAILED: {e.GetBaseException().Message}");
                return null;
            }
        }

        // Read the '0'-'9' advance widths and bearings from the family's glyph typeface.
        // "Tabular" = all ten digits share one advance; a digit reaching below the baseline
        // is reported as descending.
        private static void FigureProbe(FontFamily family)
        {
            var tf = new Typeface(family, FontStyle.Normal, FontWeight.Regular, FontStretch.Normal);
            if (!FontManager.Current.TryGetGlyphTypeface(tf, out var gt)) { Console.WriteLine($"{"",-24} figure probe: no glyph typeface"); return; }

            var cmap = gt.CharacterToGlyphMap;
            var advances = new List<double>();
            bool hasDescender = false;
            for (int c = '0'; c <= '9'; c++)
                if (cmap.TryGetGlyph(c, out var glyph) && gt.TryGetGlyphMetrics(glyph, out var m)
                    && gt.TryGetHorizontalGlyphAdvance(glyph, out var advance))
                {
                    // The advance itself, not the ink's right edge, is what tabular figures share.
                    advances.Add(advance);
                    // The glyph's bottom edge (its top, YBearing, less its Height) below -0.5 counts
                    // as reaching under the baseline; the half-unit margin absorbs rounding.
                    if (m.YBearing - m.Height < -0.5) hasDescender = true;
                }
            advances.Sort();
            // Tabular requires all ten digits to map to glyphs and their spread to stay under 0.5;
            // a missing digit always reports proportional.
            var tabular = advances.Count == 10 && advances.Max() - advances.Min() < 0.5;
            Console.WriteLine($"{"",-24} digits raw: {(tabular ? "tabular" : "proportional")}, " +
                $"{(hasDescender ? "descending (lnum needed)" : "lining by default (lnum harmless)")}");
        }

        // Stacks are walked in order — the first entry that resolves wins.
        private static readonly (string token, string stack)[] Tokens =
        {
            ("Font.Ui",                "$Default, .AppleSystemUIFont, SF Pro Text, SF Pro, Inter, Host Grotesk, Helvetica Neue, Helvetica, Arial"),
            ("Font.SansDisplay",       "$Default, .AppleSystemUIFont, SF Pro Display, SF Pro, Inter, Helvetica Neue, Helvetica"),
            ("Font.Serif",             "avares://Newsreader-Regular (Newsreader), Georgia, Hoefler Text, Times New Roman"),
            ("Font.SerifDisplay",      "avares://Newsreader-Light (Newsreader Light), Newsreader Display, Newsreader"),
            ("Font.SerifDisplayLight", "avares://Newsreader-Light (Newsreader Light), Newsreader Display Light, Newsreader"),
            ("Font.SerifMedium",       "avares://Newsreader-Medium (Newsreader Medium), Newsreader"),
            ("Font.SerifItalic",       "avares://Newsreader-Italic (Newsreader Italic), Newsreader"),
            ("Font.Mono",              "avares://JetBrainsMono (JetBrains Mono), SF Mono, Menlo"),
            ("Font.MonoMedium",        "avares://JetBrainsMono-Medium (JetBrains Mono Medium), SF Mono, Menlo"),
            ("Font.Brand",             "avares://HostGrotesk (Host Grotesk), SF Pro Text, Helvetica Neue"),
        };
    }
}
