/*
 * Runs DemoGuard.Start and Touch against the real per-user registry key, so the constructor and
 * Dispose both delete that key and each test begins with no stored state. Write and Read set and
 * parse the F, S and L string values directly, letting a test place the trial start, the session
 * mark and the trial end at whole-day offsets from DemoGuard.Now.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace IxsaNex.SchodyPro.Tests
{
    // The demo check through its real store, HKCU\Software\IxsaNex\SchodyDemo.
    public class DemoGuardTests : IDisposable
    {
        const string DemoKey = @"Software\IxsaNex\SchodyDemo";
        const long Day = 24L * 60 * 60 * 1000;

        /// <summary>
        /// With throwOnMissingSubKey false, deleting an absent key is not an error; xUnit builds a
        /// new instance for each test, so each one starts with the key gone.
        /// </summary>
        public DemoGuardTests() { Registry.CurrentUser.DeleteSubKeyTree(DemoKey, false); }
        public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(DemoKey, false); }

        static void Write(string f, string s, string l)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(DemoKey))
            {
                k.SetValue("F", f); k.SetValue("S", s); k.SetValue("L", l);
            }
        }

        static long Read(string name)
        {
            // Throws if the key or value is missing or not a number, so it is only used where
            // Start or Write has left numeric text.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(DemoKey)) return long.Parse((string)k.GetValue(name));
        }

        [Fact]
        public void FirstStartBeginsTheTrial()
        {
            DemoResult r = DemoGuard.Start();
            Assert.True(r.Ok);
            Assert.Equal("14", r.Left);
            Assert.Equal(Read("F") + 14 * Day, r.End);
            Assert.Equal(r.End, Read("L"));
        }

        [Fact]
        public void LaterStartInsideTheTrialMarksTheSession()
        {
            long f = DemoGuard.Now - 3 * Day;
            Write(f.ToString(), (f + 1000).ToString(), (f + 14 * Day).ToString());
            DemoResult r = DemoGuard.Start();
            Assert.True(r.Ok);
            // First start 3 days back gives L = f + 14 days; Start's own now is f + 3 days plus a
            // few ms, so just under 11 days remain, which rounds up to "11".
            Assert.Equal("11", r.Left);
            Assert.Equal(f + 14 * Day, r.End);
            Assert.Equal(f, Read("F"));
            // Start writes its own now as S, which is at least f + 3 days.
            Assert.True(Read("S") >= f + 3 * Day);
        }

        /// <summary>
        /// Offsets are days from now: the first row passes the clock check (S is 7 days back) but L
        /// is past; the second puts S a day ahead, so the clock message comes before L is looked
        /// at.
        /// </summary>
        [Theory]
        [InlineData(-20, -7, -6, "dobiegł końca")]   // L in the past
        [InlineData(-2, 1, 12, "cofnięty")]          // S in the future: the clock was set back
        public void StartIsRefused(int f, int s, int l, string message)
        {
            long now = DemoGuard.Now;
            Write((now + f * Day).ToString(), (now + s * Day).ToString(), (now + l * Day).ToString());
            DemoResult r = DemoGuard.Start();
            Assert.False(r.Ok);
            Assert.Contains(message, r.Message);
        }

        [Fact]
        public void BrokenStoreIsRefusedAndBeginsNoTrial()
        {
            long now = DemoGuard.Now;
            Write(now.ToString(), "x", (now + 14 * Day).ToString());
            Assert.False(DemoGuard.Start().Ok);
            // A refused Start returns before anything is written, so the broken value stays as it
            // was.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(DemoKey)) Assert.Equal("x", k.GetValue("S"));
        }

        [Fact]
        public void TouchRaisesTheSessionMarkAndNeverLowersIt()
        {
            long now = DemoGuard.Now;
            Write(now.ToString(), (now - 5000).ToString(), (now + Day).ToString());
            DemoGuard.Touch();
            Assert.True(Read("S") >= now);

            // With S a day ahead, Touch writes only when now > S, so S must stay unchanged.
            Write(now.ToString(), (now + Day).ToString(), (now + 2 * Day).ToString());
            DemoGuard.Touch();
            Assert.Equal(now + Day, Read("S"));
        }
    }
}
