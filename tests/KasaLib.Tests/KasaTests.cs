/*
 * Each test starts a DeviceStub, points a Kasa client at it with matching or wrong credentials,
 * and checks the true or false results of SetState and GetStatus and the fields GetStatus fills
 * in.
 */
using KasaLib.Stubs;
using Xunit;

namespace KasaLib.Tests
{
    /// <summary>
    /// Each test runs its own stand-in device on its own loopback address.
    /// </summary>
    public class KasaTests
    {
        private const string USERNAME = "user@example.com";
        private const string PASSWORD = "secret";

        [Fact]
        public void GetStatusReadsStateAndReadingsInWholeUnits()
        {
            // Each of these readings divided by 1000 is an exact binary fraction, so exact float
            // equality can hold: 230500 mV gives 230.5 V, 1250 mA gives 1.25 A and 288125 mW gives
            // 288.125 W.
            using var device = DeviceStub.Start("127.0.0.2", USERNAME, PASSWORD, 230500, 1250, 288125);
            var kasa = new Kasa("127.0.0.2", USERNAME, PASSWORD);

            // The stub reports zero current and power while off, so the device is switched on
            // before the readings are checked.
            Assert.True(kasa.SetState(true));
            Assert.True(kasa.GetStatus());

            Assert.True(kasa.isOn);
            Assert.Equal(230.5f, kasa.Voltage);
            Assert.Equal(1.25f, kasa.Current);
            Assert.Equal(288.125f, kasa.Power);
        }

        [Fact]
        public void SetStateSwitchesTheDeviceOnAndOff()
        {
            using var device = DeviceStub.Start("127.0.0.3", USERNAME, PASSWORD);
            var kasa = new Kasa("127.0.0.3", USERNAME, PASSWORD);

            Assert.True(kasa.SetState(true));
            Assert.True(kasa.GetStatus());
            Assert.True(kasa.isOn);

            Assert.True(kasa.SetState(false));
            Assert.True(kasa.GetStatus());
            Assert.False(kasa.isOn);
        }

        [Fact]
        public void StoredHexHashAuthenticates()
        {
            using var device = DeviceStub.Start("127.0.0.4", USERNAME, PASSWORD);
            // The two-argument constructor takes the hex form of the auth hash instead of the
            // password; 230 V is the stub's default of 230000 mV.
            var kasa = new Kasa("127.0.0.4", Kasa.GetAuthHashHex(USERNAME, PASSWORD));

            Assert.True(kasa.GetStatus());
            Assert.Equal(230f, kasa.Voltage);
        }

        [Fact]
        public void WrongPasswordFailsAndLeavesTheDeviceOff()
        {
            using var device = DeviceStub.Start("127.0.0.5", USERNAME, PASSWORD);
            var intruder = new Kasa("127.0.0.5", USERNAME, "wrong");

            // The stub builds its handshake hashes from its own auth hash, so a client with
            // another password cannot finish the handshake, and its SetState never reaches the
            // device.
            Assert.False(intruder.GetStatus());
            Assert.False(intruder.SetState(true));

            var owner = new Kasa("127.0.0.5", USERNAME, PASSWORD);
            Assert.True(owner.GetStatus());
            // The device starts off and the intruder's SetState(true) did not change it.
            Assert.False(owner.isOn);
        }

        [Fact]
        public void RejectedSessionHandshakesAgainAfterDeviceRestart()
        {
            // The client is built once and reused, so its session from the first device is refused
            // by the restarted one, which has a new session id and no encryption session.
            // GetStatus can only succeed by handshaking again. The state reads off because the
            // restarted stub starts off.
            var kasa = new Kasa("127.0.0.6", USERNAME, PASSWORD);
            using (DeviceStub.Start("127.0.0.6", USERNAME, PASSWORD))
            {
                Assert.True(kasa.SetState(true));
            }

            using var restarted = DeviceStub.Start("127.0.0.6", USERNAME, PASSWORD);
            Assert.True(kasa.GetStatus());
            Assert.False(kasa.isOn);
        }
    }
}
