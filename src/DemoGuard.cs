using System;
using Microsoft.Win32;

namespace IxsaNex.SchodyPro
{
    /// <summary>
    /// Kontrola wersji demonstracyjnej: 14 dni od pierwszego uruchomienia. Stan (DemoState) leży
    /// per użytkownik w HKCU\Software\IxsaNex\SchodyDemo jako tekst: F — pierwsze uruchomienie,
    /// S — znacznik sesji (najpóźniejszy zapisany czas), L — koniec okresu próbnego.
    /// </summary>
    internal static class DemoGuard
    {
        const string DemoKey = @"Software\IxsaNex\SchodyDemo";
        const long Day = 24L * 60 * 60 * 1000;
        // Not longer: Main's DispatcherTimer takes at most Int32.MaxValue ms (24.8 days).
        const long TrialDays = 14;

        // Milisekundy od 1970-01-01 UTC, jak Date.now() na stronie.
        public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; } }

        public static DemoResult Start()
        {
            try
            {
                long now = Now;
                DemoState st;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(DemoKey))
                {
                    if (k == null) st = new DemoState(now, now, now + TrialDays * Day);
                    else
                    {
                        // Brakująca lub uszkodzona wartość nigdy nie zaczyna nowego okresu próbnego.
                        long f, s, l;
                        if (!long.TryParse(k.GetValue("F") as string, out f) || !long.TryParse(k.GetValue("S") as string, out s)
                            || !long.TryParse(k.GetValue("L") as string, out l)) return Refuse("Nie można odczytać stanu wersji demonstracyjnej.");
                        if (now < s) return Refuse("Zegar systemowy został cofnięty. Ustaw prawidłową datę i godzinę, aby uruchomić wersję demonstracyjną.");
                        if (now >= l) return Refuse("Okres próbny wersji demonstracyjnej (" + TrialDays + " dni) dobiegł końca.");
                        st = new DemoState(f, now, l);
                    }
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(DemoKey))
                {
                    k.SetValue("F", st.F.ToString()); k.SetValue("S", st.S.ToString()); k.SetValue("L", st.L.ToString());
                }
                // Pełne dni do końca, zaokrąglone w górę ("14" pierwszego dnia).
                return new DemoResult(true, null, st.L, ((st.L - now + Day - 1) / Day).ToString());
            }
            catch (Exception) { return Refuse("Nie można odczytać ani zapisać stanu wersji demonstracyjnej."); }
        }

        static DemoResult Refuse(string message) { return new DemoResult(false, message, 0, null); }

        // Podnosi znacznik sesji do teraz, nigdy go nie obniża; błąd jest pomijany.
        public static void Touch()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(DemoKey, true))
                {
                    long s, now = Now;
                    if (k != null && long.TryParse(k.GetValue("S") as string, out s) && now > s) k.SetValue("S", now.ToString());
                }
            }
            catch (Exception) { }
        }
    }
}
