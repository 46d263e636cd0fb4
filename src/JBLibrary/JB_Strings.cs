/*
 * Small string and folder helpers. BetweenTags cuts a case-insensitive slice of text between two
 * markers. CreateIfNot and isNumeric wrap Directory and long.TryParse, and CreateIfNot logs any
 * error and swallows it.
 */
using System;
using System.IO;

namespace JBLibrary
{
    public class JB_Strings
    {
        /// <summary>
        /// Return mid tekst. Tom start streng og slut streng er gylding. Disse må man dog angive.
        /// var tekst: String = FuncKlasse.BetweenTags(streng, "Start", "Slut")
        /// </summary>
        public string BetweenTags(string Tekst, string Fra, string Til, bool LogEvents = false)
        {
            try
            {
                if (Tekst == null) { Tekst = ""; }
                if (Fra == null) { Fra = ""; }
                if (Til == null) { Til = ""; }
                // A marker longer than the text can never be found, so this returns early.
                if ((Tekst.Length < Fra.Length) | (Tekst.Length < Til.Length)) { return ""; }

                bool Start = false;
                bool Slut = false;
                bool Startfundet = false;
                int I1 = 0;
                int I2 = 0;
                int FraLenght = Fra.Length - 1;

                if (Tekst == "")
                {
                    return "";
                }
                if (Fra == "")
                {
                    Start = true;
                }
                else
                {
                    Start = false;
                }

                if (Til == "")
                {
                    Slut = true;
                }
                else
                {
                    Slut = false;
                }

                if (Start)
                {
                    I1 = 0;
                }
                else
                {
                    // Both sides are upper-cased, so matching ignores case while the slice is cut
                    // from the original text.
                    I1 = Tekst.ToUpper().IndexOf(Fra.ToUpper());
                    if (I1 < 0) { Startfundet = false; }
                    else { Startfundet = true; }
                    if (!Startfundet) { return ""; }
                }

                if (Slut)
                {
                    I2 = Tekst.Length;
                }
                else
                {
                    if (!Startfundet) { I1 = 0; }
                    // The end marker is searched only after the start marker. If it is missing, I2
                    // is -1, Substring throws, and the catch returns "".
                    I2 = Tekst.ToUpper().IndexOf(Til.ToUpper(), I1 + Fra.Length);
                }

                if (Start) { I1 = 0; }
                else { I1 = I1 + FraLenght + 1; }
                if (Slut) { I2 = Tekst.Length; }
                // Example: "a [B] c" with "[" and "]" gives I1 = 2 + 1 = 3 and I2 = 4, so the
                // result is "B". An empty Fra starts at 0 and an empty Til runs to the end.
                return Tekst.Substring(I1, (I2 - I1));
            }
            catch (Exception ex)
            {
                Log.ToAll("String_BetweenTags: ", "", ex, Log.Level.Info);
                return "";
            }
        }

        public void CreateIfNot(string directoryPath)
        {
            try
            {
                // Any failure is logged and swallowed, so callers cannot tell whether the folder
                // now exists.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
            }
            catch (Exception ex)
            {
                Log.ToDebug("CreateIfNot: ", "", ex, true);
                Log.ToFile("CreateIfNot: ", "", ex, Log.Level.Info, true);
            }
        }


        public bool isNumeric(string input)
        {
            // This accepts a leading sign and surrounding spaces. It rejects decimals, null and
            // values outside the long range.
            return long.TryParse(input, out _);
        }
    }
}
