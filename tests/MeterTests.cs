/*
 * Drives DeltaMeters directly, with no run: its self-check, clamping of the blue, pink and SP
 * values, when a charge is ready, and how a frenzy saves and zeroes the bars, ignores gains and
 * puts the bars back once its energy drains out.
 */
using FendaVel;
using Xunit;

namespace FendaVel.Tests
{
    public class MeterTests
    {
        [Fact]
        public void InvariantsPass() => Assert.StartsWith("Meter invariants PASS", DeltaMeters.CheckInvariants());

        [Fact]
        public void BarsAreCappedAndFrozenInFrenzy()
        {
            var m = new DeltaMeters();
            // Two gains of 1000 stop at the 1200 cap passed in, and a negative pink gain stops at
            // 0.
            m.AddBlue(1000, 1200); m.AddBlue(1000, 1200); m.AddPink(-50, 1200);
            Assert.Equal(1200, m.Blue);
            Assert.Equal(0, m.Pink);
            Assert.False(m.ChargeReady(1200));
            m.AddPink(1200, 1200);
            Assert.True(m.ChargeReady(1200));
            m.BeginFrenzy(2400, 4800, false);
            // In a frenzy the charge is not ready even with both bars full, and a blue gain is
            // dropped because the bars were saved and zeroed.
            Assert.False(m.ChargeReady(1200));
            m.AddBlue(150, 1200);
            Assert.Equal(0, m.Blue);
        }

        [Fact]
        public void FrenzyRefillCapsAndDrainRestoresSavedBars()
        {
            var m = new DeltaMeters { Blue = 300, Pink = 600 };
            m.BeginFrenzy(2400, 4800, true);
            // A second refill of 3000 on top of 2400 stops at the 4800 cap.
            m.BeginFrenzy(3000, 4800, true);
            Assert.Equal(4800, m.Energy);
            m.Drain(4700);
            Assert.True(m.Frenzy);
            Assert.Equal(0, m.Blue);
            // A negative drain changes nothing, so energy stays at 4800 - 4700 = 100.
            m.Drain(-10);
            Assert.Equal(100, m.Energy);
            // Draining past zero ends the frenzy, restores 300 and 600 and clears the saved copy.
            m.Drain(500);
            Assert.False(m.Frenzy);
            Assert.Equal(300, m.Blue);
            Assert.Equal(600, m.Pink);
            Assert.Equal(0, m.SavedBlue);
        }

        [Fact]
        public void SpIsCappedAndSpentOnlyWhenEnough()
        {
            var m = new DeltaMeters();
            // SP stops at 200, and a spend larger than what is left fails and leaves SP unchanged.
            m.AddSp(500);
            Assert.Equal(200, m.Sp);
            Assert.True(m.SpendSp(200));
            Assert.False(m.SpendSp(1));
            Assert.Equal(0, m.Sp);
        }
    }
}
