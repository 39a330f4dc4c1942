/*
 * Supplies bilingual UI text, an enum converter for property grids, and the reading and checking
 * of delegated license packages. Every text property picks German or English from the current UI
 * culture at the moment it is read. EnumDisplayConverter turns enum values into their Display
 * names and back, and offers the values as a fixed drop-down list. DelegatedPackage.ReadLicense
 * decrypts license bytes. For format 0x03 it also splits out a delegation certificate and verifies
 * the embedded license's signature with that certificate's key.
 * DelegationValidator.ValidateOnlineLicense then checks the certificate's dates, revocation,
 * allowed kinds, products and lease length against the license, using the JSON data contracts
 * DelegationCert and RevocationList.
 */
using System;
using System.ComponentModel;
using System.Globalization;

// Zweisprachigkeit (DE/EN): bei UI-Kultur Deutsch der deutsche Text, sonst der englische.
namespace App.Activation
{
    /// <summary>
    /// Each property calls Pick on every read, so no text is cached and a change of
    /// CurrentUICulture shows up on the next access. CurrentUICulture is per thread, so threads
    /// with different UI cultures can get different languages.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// TwoLetterISOLanguageName is "de" for every German locale (de-DE, de-AT, de-CH) and for
        /// the neutral culture de. Any other language, including the invariant culture, gets
        /// English.
        /// </summary>
        private static bool De { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"; } }
        private static string Pick(string de, string en) { return De ? de : en; }
        /// <summary>
        /// Public wrapper over Pick for text built outside this class, such as the validation
        /// messages in DelegationValidator. Both strings are evaluated before the choice is made.
        /// </summary>
        public static string Localize(string de, string en) { return Pick(de, en); }

        public static string IndicatorDesc { get { return Pick("ASPSessions – hebt bis zu 4 Handels-Sessions hervor (Hintergrund und/oder Box um Hoch/Tief); Zeiten je Session in wählbarer Zeitzone, automatische Umrechnung in die Chart-Zeit", "ASPSessions – highlights up to 4 trading sessions (background and/or high/low box); per-session times in a selectable time zone, auto-converted to chart time"); } }
        public static string Grp_General { get { return Pick("Allgemeine Einstellungen", "General settings"); } }
        public static string Grp_Range1 { get { return Pick("Session 1", "Session 1"); } }
        public static string Grp_Range2 { get { return Pick("Session 2", "Session 2"); } }
        public static string Grp_Range3 { get { return Pick("Session 3", "Session 3"); } }
        public static string Grp_Range4 { get { return Pick("Session 4", "Session 4"); } }
        public static string Grp_Lizenz { get { return Pick("0. Lizenz", "0. License"); } }
        public static string Lic_Status { get { return Pick("Lizenzstatus", "License status"); } }
        public static string Lic_Copy { get { return Pick("▶ Geräte-Anforderung kopieren (anklicken)", "▶ Copy device request (click)"); } }
        public static string Lic_Copy_Desc { get { return Pick("Anklicken legt Geräte-ID und Hardware-Bindung gesammelt (beide Zeilen) in die Zwischenablage – genau so an den Hersteller senden.", "Click to copy the Device ID and hardware binding (both lines) to the clipboard – send exactly this to the vendor."); } }
        public static string Lic_MachineId { get { return Pick("Geräte-ID", "Device ID"); } }
        public static string Lic_MachineId_Desc { get { return Pick("Zeile 1 der Geräte-Anforderung. Hineinklicken, Strg+A, Strg+C – oder oben gesammelt kopieren.", "Line 1 of the device request. Click into it, Ctrl+A, Ctrl+C – or use Copy device request above."); } }
        public static string Lic_Hardware { get { return Pick("Hardware-Bindung (V2)", "Hardware binding (V2)"); } }
        public static string Lic_Hardware_Desc { get { return Pick("Zeile 2 der Geräte-Anforderung. Hineinklicken, Strg+A, Strg+C – oder oben gesammelt kopieren.", "Line 2 of the device request. Click into it, Ctrl+A, Ctrl+C – or use Copy device request above."); } }
        public static string Lic_Import { get { return Pick("▶ Lizenzdatei (.lic) wählen… (anklicken)", "▶ Choose license file (.lic)… (click)"); } }
        public static string Lic_Import_Desc { get { return Pick("Anklicken öffnet die Dateiauswahl; die gewählte .lic wird sofort importiert. Danach Chart mit F5 neu laden.", "Click to open the file dialog; the selected .lic is imported immediately. Then reload the chart with F5."); } }
        public static string Lic_OnlineKey { get { return Pick("Lizenzschlüssel (online)", "License key (online)"); } }
        public static string Lic_OnlineKey_Desc { get { return Pick("Lizenzschlüssel aus der Kauf-E-Mail einfügen (ASP-XXXXX-XXXXX-XXXXX-XXXXX) und mit OK bestätigen. Der Indikator aktiviert sich online und verlängert die Lizenz danach automatisch. Ohne Internet läuft er bis zu 7 Tage weiter.", "Paste the license key from your purchase email (ASP-XXXXX-XXXXX-XXXXX-XXXXX) and confirm with OK. The indicator activates online and renews the license automatically afterwards. Without internet it keeps running for up to 7 days."); } }
        public static string Lic_OnlineRemove { get { return Pick("▶ Online-Lizenz von diesem Rechner entfernen (anklicken)", "▶ Remove online license from this computer (click)"); } }
        public static string Lic_OnlineRemove_Desc { get { return Pick("Entfernt Lizenzschlüssel und Online-Lizenz von diesem Rechner (z. B. vor einem Rechnerwechsel).", "Removes the license key and online license from this computer (e.g. before moving to another computer)."); } }
        public static string ColorAllPanels { get { return Pick("Alle Panels einfärben", "Color all panels"); } }
        public static string ColorAllPanels_d { get { return Pick("Färbt alle Chart-Panels oder nur das Preis-Panel", "Colors all chart panels or only the price panel"); } }
        // Session 1
        public static string EnableTimeRange1 { get { return Pick("Hintergrund einfärben", "Shade background"); } }
        /// <summary>
        /// The shading-toggle label is identical for all four sessions; only the _d descriptions
        /// carry the session number.
        /// </summary>
        public static string EnableTimeRange1_d { get { return Pick("Blendet die vertikale Hintergrund-Einfärbung für Session 1 ein/aus", "Toggles the vertical background shading for session 1"); } }
        public static string StartTime1 { get { return Pick("Startzeit 1", "Start time 1"); } }
        public static string StartTime1_d { get { return Pick("Startzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "Start time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string EndTime1 { get { return Pick("Endzeit 1", "End time 1"); } }
        public static string EndTime1_d { get { return Pick("Endzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "End time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string TimeRange1Color { get { return Pick("Farbe 1", "Color 1"); } }
        public static string TimeRange1Color_d { get { return Pick("Farbe von Session 1 (Hintergrund und Box)", "Color of session 1 (background and box)"); } }
        public static string TimeRange1Opacity { get { return Pick("Deckkraft 1", "Opacity 1"); } }
        public static string TimeRange1Opacity_d { get { return Pick("Deckkraft von Session 1 in Prozent (0 = transparent, 100 = deckend); gilt für Hintergrund und Box-Füllung", "Opacity of session 1 in percent (0 = transparent, 100 = opaque); applies to background and box fill"); } }
        // Session 2
        public static string EnableTimeRange2 { get { return Pick("Hintergrund einfärben", "Shade background"); } }
        public static string EnableTimeRange2_d { get { return Pick("Blendet die vertikale Hintergrund-Einfärbung für Session 2 ein/aus", "Toggles the vertical background shading for session 2"); } }
        public static string StartTime2 { get { return Pick("Startzeit 2", "Start time 2"); } }
        public static string StartTime2_d { get { return Pick("Startzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "Start time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string EndTime2 { get { return Pick("Endzeit 2", "End time 2"); } }
        public static string EndTime2_d { get { return Pick("Endzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "End time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string TimeRange2Color { get { return Pick("Farbe 2", "Color 2"); } }
        public static string TimeRange2Color_d { get { return Pick("Farbe von Session 2 (Hintergrund und Box)", "Color of session 2 (background and box)"); } }
        public static string TimeRange2Opacity { get { return Pick("Deckkraft 2", "Opacity 2"); } }
        public static string TimeRange2Opacity_d { get { return Pick("Deckkraft von Session 2 in Prozent (0 = transparent, 100 = deckend); gilt für Hintergrund und Box-Füllung", "Opacity of session 2 in percent (0 = transparent, 100 = opaque); applies to background and box fill"); } }
        // Session 3
        public static string EnableTimeRange3 { get { return Pick("Hintergrund einfärben", "Shade background"); } }
        public static string EnableTimeRange3_d { get { return Pick("Blendet die vertikale Hintergrund-Einfärbung für Session 3 ein/aus", "Toggles the vertical background shading for session 3"); } }
        public static string StartTime3 { get { return Pick("Startzeit 3", "Start time 3"); } }
        public static string StartTime3_d { get { return Pick("Startzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "Start time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string EndTime3 { get { return Pick("Endzeit 3", "End time 3"); } }
        public static string EndTime3_d { get { return Pick("Endzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "End time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string TimeRange3Color { get { return Pick("Farbe 3", "Color 3"); } }
        public static string TimeRange3Color_d { get { return Pick("Farbe von Session 3 (Hintergrund und Box)", "Color of session 3 (background and box)"); } }
        public static string TimeRange3Opacity { get { return Pick("Deckkraft 3", "Opacity 3"); } }
        public static string TimeRange3Opacity_d { get { return Pick("Deckkraft von Session 3 in Prozent (0 = transparent, 100 = deckend); gilt für Hintergrund und Box-Füllung", "Opacity of session 3 in percent (0 = transparent, 100 = opaque); applies to background and box fill"); } }
        // Session 4
        public static string EnableTimeRange4 { get { return Pick("Hintergrund einfärben", "Shade background"); } }
        public static string EnableTimeRange4_d { get { return Pick("Blendet die vertikale Hintergrund-Einfärbung für Session 4 ein/aus", "Toggles the vertical background shading for session 4"); } }
        public static string StartTime4 { get { return Pick("Startzeit 4", "Start time 4"); } }
        public static string StartTime4_d { get { return Pick("Startzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "Start time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string EndTime4 { get { return Pick("Endzeit 4", "End time 4"); } }
        public static string EndTime4_d { get { return Pick("Endzeit in der für diese Session gewählten Zeitzone (siehe ‚Zeitzone‘).", "End time in the time zone selected for this session (see ‘Time zone’)."); } }
        public static string TimeRange4Color { get { return Pick("Farbe 4", "Color 4"); } }
        public static string TimeRange4Color_d { get { return Pick("Farbe von Session 4 (Hintergrund und Box)", "Color of session 4 (background and box)"); } }
        public static string TimeRange4Opacity { get { return Pick("Deckkraft 4", "Opacity 4"); } }
        public static string TimeRange4Opacity_d { get { return Pick("Deckkraft von Session 4 in Prozent (0 = transparent, 100 = deckend); gilt für Hintergrund und Box-Füllung", "Opacity of session 4 in percent (0 = transparent, 100 = opaque); applies to background and box fill"); } }
        // Box um Hoch/Tief
        public static string ShowBox1 { get { return Pick("Box anzeigen", "Show box"); } }
        public static string ShowBox1_d { get { return Pick("Zeichnet eine Box um Hoch/Tief von Session 1", "Draws a box around the high/low of session 1"); } }
        public static string ShowBox2 { get { return Pick("Box anzeigen", "Show box"); } }
        public static string ShowBox2_d { get { return Pick("Zeichnet eine Box um Hoch/Tief von Session 2", "Draws a box around the high/low of session 2"); } }
        public static string ShowBox3 { get { return Pick("Box anzeigen", "Show box"); } }
        public static string ShowBox3_d { get { return Pick("Zeichnet eine Box um Hoch/Tief von Session 3", "Draws a box around the high/low of session 3"); } }
        public static string ShowBox4 { get { return Pick("Box anzeigen", "Show box"); } }
        public static string ShowBox4_d { get { return Pick("Zeichnet eine Box um Hoch/Tief von Session 4", "Draws a box around the high/low of session 4"); } }
        // Zeitzone je Session (Umrechnung der Start-/Endzeit in die Chart-Zeit)
        public static string RefTimeZone1 { get { return Pick("Zeitzone", "Time zone"); } }
        public static string RefTimeZone1_d { get { return Pick("Zeitzone, in der Start-/Endzeit von Session 1 eingetragen sind. Wird automatisch in die Chart-Zeit umgerechnet.", "Time zone in which session 1's start/end time are entered. Automatically converted to chart time."); } }
        public static string RefTimeZone2 { get { return Pick("Zeitzone", "Time zone"); } }
        public static string RefTimeZone2_d { get { return Pick("Zeitzone, in der Start-/Endzeit von Session 2 eingetragen sind. Wird automatisch in die Chart-Zeit umgerechnet.", "Time zone in which session 2's start/end time are entered. Automatically converted to chart time."); } }
        public static string RefTimeZone3 { get { return Pick("Zeitzone", "Time zone"); } }
        public static string RefTimeZone3_d { get { return Pick("Zeitzone, in der Start-/Endzeit von Session 3 eingetragen sind. Wird automatisch in die Chart-Zeit umgerechnet.", "Time zone in which session 3's start/end time are entered. Automatically converted to chart time."); } }
        public static string RefTimeZone4 { get { return Pick("Zeitzone", "Time zone"); } }
        public static string RefTimeZone4_d { get { return Pick("Zeitzone, in der Start-/Endzeit von Session 4 eingetragen sind. Wird automatisch in die Chart-Zeit umgerechnet.", "Time zone in which session 4's start/end time are entered. Automatically converted to chart time."); } }

        // ---- Anzeigenamen der Zeitzonen-Auswahl je Session ----
        public static string E_TZ_Chart { get { return Pick("Chart-Zeit (keine Umrechnung)", "Chart time (no conversion)"); } }
        public static string E_TZ_NewYork { get { return Pick("New York (ET)", "New York (ET)"); } }
        public static string E_TZ_Chicago { get { return Pick("Chicago (CT)", "Chicago (CT)"); } }
        public static string E_TZ_London { get { return Pick("London", "London"); } }
        public static string E_TZ_Frankfurt { get { return Pick("Frankfurt (MEZ)", "Frankfurt (CET)"); } }
        public static string E_TZ_Tokyo { get { return Pick("Tokio", "Tokyo"); } }
        public static string E_TZ_Sydney { get { return Pick("Sydney", "Sydney"); } }
        public static string E_TZ_Utc { get { return Pick("UTC", "UTC"); } }
    }

    // Zeigt Enum-Properties im UI mit dem Namen aus dem [Display]-Attribut an.
    public class EnumDisplayConverter : TypeConverter
    {
        /// <summary>
        /// Falls back step by step: null gives an empty string, and a value without a readable
        /// Display name gives its plain ToString text.
        /// </summary>
        private static string GetDisplayName(object value)
        {
            if (value == null)
            {
                return "";
            }
            // Looks up the public static field named by ToString(). For a value not declared by
            // name, such as an undefined number or a combination of flags, ToString yields text
            // like "7" or "A, B". No field matches, and the raw text is returned.
            System.Reflection.FieldInfo field = value.GetType().GetField(value.ToString());
            if (field != null)
            {
                System.ComponentModel.DataAnnotations.DisplayAttribute display = (System.ComponentModel.DataAnnotations.DisplayAttribute)System.Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DataAnnotations.DisplayAttribute));
                if (display != null)
                {
                    // GetName can throw when the attribute refers to a resource it cannot read.
                    // The exception is swallowed, and a failing or empty name falls through to the
                    // enum name.
                    try
                    {
                        string name = display.GetName();
                        if (!string.IsNullOrEmpty(name))
                        {
                            return name;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// Together with GetStandardValuesExclusive returning true, this makes a property grid show
        /// a closed drop-down list, so only declared values can be chosen rather than typed.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The enum type comes from the property being edited, not from a value. Without a
            // context or PropertyDescriptor no list can be built, and the base converter decides.
            System.Type type = (context != null && context.PropertyDescriptor != null) ? context.PropertyDescriptor.PropertyType : null;
            if (type != null && type.IsEnum)
            {
                // Enum.GetValues returns every declared value, sorted by underlying number.
                return new TypeConverter.StandardValuesCollection(System.Enum.GetValues(type));
            }
            return base.GetStandardValues(context);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
        {
            // Only enum values are translated here; null and non-enum values go to the base
            // converter.
            if (destinationType == typeof(string) && value != null && value.GetType().IsEnum)
            {
                // Invariante Kultur: den Enum-Namen liefern, sonst den Anzeigenamen.
                if (culture != null && culture.Equals(CultureInfo.InvariantCulture))
                {
                    // The invariant culture yields the plain member name, which the Enum.Parse
                    // step in ConvertFrom reads back. Text written this way therefore survives a
                    // change of UI language.
                    return value.ToString();
                }
                // Any other culture, or a null culture, gets the Display name in the current UI
                // language.
                return GetDisplayName(value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string text = value as string;
            // As in GetStandardValues, the target type is taken from the edited property, so
            // parsing needs a context with a PropertyDescriptor.
            System.Type type = (context != null && context.PropertyDescriptor != null) ? context.PropertyDescriptor.PropertyType : null;
            if (text != null && type != null && type.IsEnum)
            {
                try
                {
                    // Enum.Parse is tried first. With this overload it is case-sensitive and also
                    // accepts numeric text and comma-separated names, so a stored member name or
                    // "2" resolves here.
                    return System.Enum.Parse(type, text);
                }
                catch
                {
                }
                // When parsing fails, the text is compared exactly with each value's Display name.
                // A Display name containing spaces can never be a member name, so only this loop
                // finds it. Because names follow the UI language, German display text matches only
                // while the UI is German.
                foreach (object o in System.Enum.GetValues(type))
                {
                    if (GetDisplayName(o) == text)
                    {
                        return o;
                    }
                }
            }
            // Non-string input, a missing context or unmatched text reach the base converter,
            // which for a plain TypeConverter throws NotSupportedException.
            return base.ConvertFrom(context, culture, value);
        }
    }
}

namespace Norsarel.Licensing
{
    // Delegations-Zertifikat des Online-Signierschluessels mit seinen Grenzen.
    [System.Runtime.Serialization.DataContractAttribute]
    internal sealed class DelegationCert
    {
        /// <summary>
        /// DataContractJsonSerializer creates objects without running constructors or field
        /// initializers. These defaults apply only to certificates built in code; a deserialized
        /// certificate lacking a member has null or 0 instead. For that reason Unpack compares
        /// Version and Kind explicitly.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public int Version = 1;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Kind = "Delegation";
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Serial = "";
        /// <summary>
        /// Base64 text of the 72-byte key blob that DelegatedPackage.VerifySignature parses; that
        /// method describes the layout.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string PublicKey = "";
        /// <summary>
        /// Both validity limits are text that LicenseValidator.TryParseUtc must accept, and
        /// ValidateOnlineLicense requires NotAfterUtc to be strictly later than NotBeforeUtc.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string NotBeforeUtc = "";
        /// <summary>
        /// MaxLeaseDays below must lie in 1 to 62 or ValidateOnlineLicense rejects the certificate.
        /// It bounds each entitlement's expiry and extends the key's usable time past NotAfterUtc.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string NotAfterUtc = "";
        // Grenzen: zugelassene Kinds, zugelassene Produktnamen ("*"), maximale
        // Gueltigkeit ab Ausstellung einer Lizenz (Tage).
        [System.Runtime.Serialization.DataMemberAttribute]
        public int MaxLeaseDays;
        /// <summary>
        /// Kinds and Products are searched with Array.IndexOf, so matches are exact and
        /// case-sensitive. A null array, which is what a missing JSON member gives, makes the
        /// certificate invalid.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] Kinds;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] Products;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Note = "";

        /// <summary>
        /// Writes the certificate as UTF-8 JSON, with member names as the JSON keys.
        /// </summary>
        internal static byte[] Serialize(DelegationCert cert)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DelegationCert)).WriteObject(ms, cert);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Malformed JSON throws instead of returning null, while a JSON null literal yields null;
        /// Unpack checks for that.
        /// </summary>
        internal static DelegationCert Deserialize(byte[] json)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(json))
            {
                return (DelegationCert)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DelegationCert)).ReadObject(ms);
            }
        }
    }

    // Widerrufsliste: widerrufene Online-Signierschluessel gelten als ungueltig.
    [System.Runtime.Serialization.DataContractAttribute]
    internal sealed class RevocationList
    {
        /// <summary>
        /// As with DelegationCert, these initial values are not applied on deserialization, so
        /// Parse checks Version and Kind itself.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public int Version = 1;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Kind = "Revocations";
        [System.Runtime.Serialization.DataMemberAttribute]
        public string IssuedUtc = "";
        /// <summary>
        /// Serials are compared ordinally against DelegationCert.Serial. A null array means nothing
        /// is revoked.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] Serials;

        /// <summary>
        /// Writes the list as UTF-8 JSON with member names as keys.
        /// </summary>
        internal static byte[] Serialize(RevocationList list)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(RevocationList)).WriteObject(ms, list);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Malformed JSON throws; Parse and TryLoad decide how that surfaces.
        /// </summary>
        internal static RevocationList Deserialize(byte[] json)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(json))
            {
                return (RevocationList)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(RevocationList)).ReadObject(ms);
            }
        }

        // Laedt die Widerrufsliste aus einer Datei; null = keine/kaputte Datei.
        internal static RevocationList TryLoad(string path)
        {
            // Every failure returns null: a missing file, an I/O error, or a package that Parse
            // rejects. Callers cannot tell an absent list from an unreadable one, and
            // ValidateOnlineLicense skips the revocation check when given null.
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return null;
                }
                return Parse(App.Activation.CryptoHelper.ReadFileBytes(path));
            }
            catch
            {
                return null;
            }
        }

        internal static RevocationList Parse(byte[] packed)
        {
            // The bytes pass through CryptoHelper.UnwrapSignedPackage before JSON parsing. The
            // result is accepted only with Version 1, Kind "Revocations" and an IssuedUtc that
            // parses.
            RevocationList list = Deserialize(App.Activation.CryptoHelper.UnwrapSignedPackage(packed));
            System.DateTime t;
            if (list == null || list.Version != 1 || list.Kind != "Revocations"
                || !App.Activation.LicenseValidator.TryParseUtc(list.IssuedUtc, out t))
            {
                // Parse throws instead of returning null; TryLoad turns the exception into null.
                throw new System.IO.InvalidDataException("Ungueltige Widerrufsliste.");
            }
            return list;
        }

        internal bool Contains(string serial)
        {
            // A null list or an empty serial counts as not revoked.
            if (Serials == null || string.IsNullOrEmpty(serial))
            {
                return false;
            }
            foreach (string s in Serials)
            {
                // Ordinal comparison: case and every character must match exactly.
                if (string.Equals(s, serial, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace App.Activation
{
    // Paket-Format (Delegation):
    //   [0x03][certLen_lo][certLen_hi][Zertifikat]
    //   [Online-Signatur: 64 Byte][Online-Lizenz]
    // Die Online-Signatur deckt die Online-Lizenz ab und wird mit dem
    // Public Key aus dem Zertifikat geprueft.
    internal static class DelegatedPackage
    {
        /// <summary>
        /// Leading marker byte of a delegated package. ReadLicense uses it to choose between the
        /// delegated path and a plain signed package.
        /// </summary>
        internal const byte FormatVersion = 0x03;

        /// <summary>
        /// The decrypted bytes choose the path. A leading 0x03 goes through Unpack, which verifies
        /// the online signature and returns the certificate. Anything else is read as a plain
        /// signed package with cert set to null, and a null cert makes ValidateOnlineLicense accept
        /// without delegation limits.
        /// </summary>
        internal static Norsarel.Licensing.LicenseData ReadLicense(byte[] raw, out Norsarel.Licensing.DelegationCert cert)
        {
            // Decryption comes before the format check, since the marker byte is read from the
            // decrypted data.
            byte[] data = CryptoHelper.DecryptLicense(raw);
            if (data != null && data.Length > 0 && data[0] == FormatVersion)
            {
                return Norsarel.Licensing.LicenseData.Deserialize(Unpack(data, out cert));
            }
            cert = null;
            return Norsarel.Licensing.LicenseData.Deserialize(CryptoHelper.UnwrapSignedPackage(data));
        }

        /// <summary>
        /// Builds the layout described above. Its bounds lie inside those of Unpack, so any package
        /// Pack produces passes Unpack's size checks.
        /// </summary>
        internal static byte[] Pack(byte[] cert, byte[] onlineSig, byte[] licenseDat)
        {
            // Example: a 300-byte certificate and a 500-byte license give 1 + 2 + 300 + 64 + 500 =
            // 867 bytes, well under the 65408-byte cap. The 4096 limit keeps the certificate
            // length within the two length bytes.
            if (cert == null || cert.Length < 68 || cert.Length > 4096
                || onlineSig == null || onlineSig.Length != 64
                || licenseDat == null || licenseDat.Length < 2
                || 1 + 2 + cert.Length + 64 + licenseDat.Length > 65408)
            {
                throw new System.IO.InvalidDataException("Ungueltiges delegiertes Paket.");
            }
            byte[] pkg = new byte[1 + 2 + cert.Length + 64 + licenseDat.Length];
            pkg[0] = FormatVersion;
            // The certificate length is stored little-endian: 300 = 0x012C is written as 0x2C,
            // then 0x01.
            pkg[1] = (byte)(cert.Length & 0xFF);
            pkg[2] = (byte)((cert.Length >> 8) & 0xFF);
            System.Buffer.BlockCopy(cert, 0, pkg, 3, cert.Length);
            // The signature follows the certificate at offset 3 + certLen, and the license follows
            // at 3 + certLen + 64. In the example above those offsets are 303 and 367.
            System.Buffer.BlockCopy(onlineSig, 0, pkg, 3 + cert.Length, 64);
            System.Buffer.BlockCopy(licenseDat, 0, pkg, 3 + cert.Length + 64, licenseDat.Length);
            return pkg;
        }

        /// <summary>
        /// Checks the layout, unwraps and checks the certificate, then verifies the license bytes
        /// with the certificate's key. cert stays null on every thrown path and is set only after
        /// both checks pass.
        /// </summary>
        internal static byte[] Unpack(byte[] raw, out Norsarel.Licensing.DelegationCert cert)
        {
            cert = null;
            // The smallest accepted package is 1 + 2 + 68 + 64 + 2 = 137 bytes, matching the
            // minimum certificate and license sizes in Pack.
            if (raw == null || raw.Length < (1 + 2 + 68 + 64 + 2) || raw.Length > 65536 || raw[0] != FormatVersion)
            {
                throw new System.IO.InvalidDataException("Nicht unterstuetztes delegiertes Format.");
            }
            // Reassembles the little-endian length written by Pack: bytes 0x2C and 0x01 give 0x2C
            // | 0x0100 = 300.
            int certLen = raw[1] | (raw[2] << 8);
            // The stated length is checked against the real buffer before any copy. A length
            // pointing past the end throws InvalidDataException instead of an out-of-range copy.
            if (certLen < 68 || certLen > 4096 || 1 + 2 + certLen + 64 + 2 > raw.Length)
            {
                throw new System.IO.InvalidDataException("Nicht unterstuetztes delegiertes Format.");
            }
            byte[] certBytes = new byte[certLen];
            byte[] onlineSig = new byte[64];
            // The license takes all remaining bytes. With 867 bytes and certLen 300, that is 867 -
            // 3 - 300 - 64 = 500.
            byte[] licenseDat = new byte[raw.Length - 3 - certLen - 64];
            System.Buffer.BlockCopy(raw, 3, certBytes, 0, certLen);
            System.Buffer.BlockCopy(raw, 3 + certLen, onlineSig, 0, 64);
            System.Buffer.BlockCopy(raw, 3 + certLen + 64, licenseDat, 0, licenseDat.Length);
            // The certificate bytes pass through CryptoHelper.UnwrapSignedPackage before JSON
            // parsing, so the key used below comes from that unwrapped content.
            Norsarel.Licensing.DelegationCert c = Norsarel.Licensing.DelegationCert.Deserialize(CryptoHelper.UnwrapSignedPackage(certBytes));
            // Version and Kind must be checked explicitly because deserialization leaves absent
            // members null or 0. A blank Serial is refused because revocation is matched by
            // serial.
            if (c == null || c.Version != 1 || c.Kind != "Delegation" || string.IsNullOrWhiteSpace(c.Serial))
            {
                throw new System.Security.Cryptography.CryptographicException("Ungueltiges Delegations-Zertifikat.");
            }
            // The online signature covers only the license bytes. The certificate's dates and
            // limits are checked later by DelegationValidator.ValidateOnlineLicense.
            if (!VerifySignature(c.PublicKey, licenseDat, onlineSig))
            {
                throw new System.Security.Cryptography.CryptographicException("Signatur ungueltig: Online-Lizenz wurde veraendert oder stammt nicht vom Hersteller.");
            }
            cert = c;
            return licenseDat;
        }

        // Signatur: P-256, Public Key als 72-Byte-Blob in Base64
        // ("ECS1" + cbKey(32) + X + Y); Hash SHA-256.
        internal static bool VerifySignature(string publicKey, byte[] data, byte[] signature)
        {
            // The signature must be exactly 64 bytes: the r and s values of a P-256 signature, 32
            // bytes each. This fixed-size form is what ECDsa.VerifyData takes by default.
            if (signature == null || signature.Length != 64)
            {
                return false;
            }
            try
            {
                // A null key is decoded as an empty string and then fails the 72-byte length
                // check. Malformed Base64 throws FormatException, which is caught below.
                byte[] blob = System.Convert.FromBase64String(publicKey ?? "");
                // Blob layout: bytes 0-3 hold the ASCII tag ECS1, and bytes 4-7 the key size 32,
                // read by BitConverter in machine byte order. Bytes 8-39 hold X and bytes 40-71
                // hold Y, giving 4 + 4 + 32 + 32 = 72.
                if (blob.Length != 72 || blob[0] != (byte)'E' || blob[1] != (byte)'C'
                    || blob[2] != (byte)'S' || blob[3] != (byte)'1'
                    || System.BitConverter.ToInt32(blob, 4) != 32)
                {
                    return false;
                }
                byte[] x = new byte[32];
                byte[] y = new byte[32];
                System.Buffer.BlockCopy(blob, 8, x, 0, 32);
                System.Buffer.BlockCopy(blob, 40, y, 0, 32);
                System.Security.Cryptography.ECParameters p = new System.Security.Cryptography.ECParameters();
                p.Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256;
                p.Q = new System.Security.Cryptography.ECPoint { X = x, Y = y };
                // Only the public point is imported, so this object can verify but not sign. A
                // point that does not fit the curve makes the import throw, which is caught below.
                using (System.Security.Cryptography.ECDsa ec = System.Security.Cryptography.ECDsa.Create(p))
                {
                    // VerifyData hashes the data with SHA-256 itself, and a mismatch returns false
                    // rather than throwing.
                    return ec.VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256);
                }
            }
            catch (System.FormatException)
            {
                return false;
            }
            catch (System.ArgumentException)
            {
                // ArgumentException also covers ArgumentNullException, so null data yields false
                // instead of an exception.
                return false;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the localized message of the first failure is returned. The
    /// order is: certificate fields, revocation, license shape, issue window, key expiry, then each
    /// entitlement.
    /// </summary>
    internal static class DelegationValidator
    {
        // Prueft die Grenzen eines Delegations-Zertifikats gegen eine Online-Lizenz;
        // null = zulaessig (auch ohne Zertifikat).
        internal static string ValidateOnlineLicense(Norsarel.Licensing.LicenseData license, Norsarel.Licensing.DelegationCert cert, System.DateTime now, Norsarel.Licensing.RevocationList crl)
        {
            // A null certificate comes from the non-delegated path of ReadLicense and is accepted
            // here without any delegation limits.
            if (cert == null)
            {
                return null;
            }
            System.DateTime cb;
            System.DateTime ca;
            // Both validity times must parse with NotAfter strictly after NotBefore, and
            // MaxLeaseDays must lie in 1 to 62. Null Kinds or Products, as deserialization leaves
            // them when absent, reject the certificate.
            if (!LicenseValidator.TryParseUtc(cert.NotBeforeUtc, out cb) || !LicenseValidator.TryParseUtc(cert.NotAfterUtc, out ca)
                || ca <= cb || cert.MaxLeaseDays < 1 || cert.MaxLeaseDays > 62
                || cert.Kinds == null || cert.Products == null)
            {
                return Strings.Localize("Ungueltiges Delegations-Zertifikat.", "Invalid delegation certificate.");
            }
            // A null list skips this check; that is what RevocationList.TryLoad returns for a
            // missing or unreadable file.
            if (crl != null && crl.Contains(cert.Serial))
            {
                return Strings.Localize("Der Online-Signierschluessel wurde widerrufen. Bitte Indikator online neu aktivieren.", "The online signing key was revoked. Please activate the indicator online again.");
            }
            System.DateTime issued;
            // Only Version 3 licenses with at least one entitlement and an IssuedUtc that parses
            // go on.
            if (license == null || license.Version != 3 || license.Entitlements == null
                || license.Entitlements.Length == 0 || !LicenseValidator.TryParseUtc(license.IssuedUtc, out issued))
            {
                return Strings.Localize("Ungueltige Online-Lizenz.", "Invalid online license.");
            }
            // The license must be issued inside the certificate window, both bounds included.
            if (issued < cb || issued > ca)
            {
                return Strings.Localize("Online-Lizenz ausserhalb der Gueltigkeit des Signierschluessels.", "Online license outside the signing key's validity.");
            }
            // The key stays usable for MaxLeaseDays past NotAfterUtc, since a license issued at
            // the last moment may expire that late. Example: NotAfter at day 100 with MaxLeaseDays
            // 31 is rejected from just after day 131.
            if (now > ca.AddDays(cert.MaxLeaseDays))
            {
                return Strings.Localize("Der Online-Signierschluessel ist abgelaufen.", "The online signing key has expired.");
            }
            // Example: issued at day 0 with MaxLeaseDays 31, an entitlement expiring at day 31
            // passes, and one expiring a second later fails.
            System.DateTime maxExpiry = issued.AddDays(cert.MaxLeaseDays);
            foreach (Norsarel.Licensing.LicenseEntitlement e in license.Entitlements)
            {
                // Lifetime entitlements are refused even when Kinds lists them; every other kind
                // must appear exactly in Kinds.
                if (e == null || e.Kind == "Lifetime" || System.Array.IndexOf(cert.Kinds, e.Kind) < 0)
                {
                    return Strings.Localize("Online-Lizenz enthaelt einen nicht erlaubten Lizenztyp.", "Online license contains a license kind that is not allowed.");
                }
                // A "*" entry in Products allows every product; otherwise the entitlement's
                // Product must be listed exactly.
                if (System.Array.IndexOf(cert.Products, "*") < 0 && System.Array.IndexOf(cert.Products, e.Product) < 0)
                {
                    return Strings.Localize("Online-Lizenz enthaelt ein nicht erlaubtes Produkt.", "Online license contains a product that is not allowed.");
                }
                System.DateTime x;
                // Expiry must parse, fall strictly after the issue time and be no later than
                // maxExpiry.
                if (!LicenseValidator.TryParseUtc(e.ExpiryUtc, out x) || x <= issued || x > maxExpiry)
                {
                    return Strings.Localize("Online-Lizenz hat eine unzulaessige Laufzeit.", "Online license has an invalid duration.");
                }
            }
            // Null signals that every check passed.
            return null;
        }
    }
}
