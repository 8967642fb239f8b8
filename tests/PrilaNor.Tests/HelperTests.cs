using System.Collections.Generic;
using PrilaNor.Helper;
using Xunit;

namespace PrilaNor.Tests
{
    public class HelperTests
    {
        [Fact]
        public void BehaviorEventGivesTheLatestValueToALateSubscriber()
        {
            var behaviorEvent = new BehaviorEvent<int>();
            var early = new List<int>();
            var late = new List<int>();
            behaviorEvent.Subscribe((_, v) => early.Add(v));

            behaviorEvent.Emit(1);
            behaviorEvent.Emit(2);
            behaviorEvent.Subscribe((_, v) => late.Add(v));
            behaviorEvent.Emit(3);

            Assert.Equal(new[] { 1, 2, 3 }, early);
            Assert.Equal(new[] { 2, 3 }, late);
        }

        [Fact]
        public void BehaviorEventWithoutEmitGivesNothingAndUnsubscribeStops()
        {
            var behaviorEvent = new BehaviorEvent<string>();
            var received = new List<string>();
            void Handler(object sender, string value) => received.Add(value);

            behaviorEvent.Subscribe(Handler);
            behaviorEvent.Unsubscribe(Handler);
            behaviorEvent.Emit("after");

            Assert.Empty(received);
        }

        [Fact]
        public void DistancesAreInNauticalMilesAndMetres()
        {
            // EGLL to EHAM reference points: about 199 NM.
            double nm = GeoHelper.HaversineDistanceNM(51.4706, -0.461941, 52.308601, 4.763889);
            Assert.InRange(nm, 197, 201);
            Assert.Equal(nm * 1852, GeoHelper.CalculateDistance(51.4706, -0.461941, 52.308601, 4.763889), 3);
            // One minute of latitude is one nautical mile.
            Assert.True(GeoHelper.IsWithinDistanceOf(50, 0, 50 + 1.0 / 60, 0, 1.01));
            Assert.False(GeoHelper.IsWithinDistanceOf(50, 0, 50 + 1.0 / 60, 0, 0.99));
        }

        [Theory]
        // On the centreline 1000 ft past the threshold.
        [InlineData(1000, 0, 0, true)]
        // Beyond the far end.
        [InlineData(12900, 0, 0, false)]
        // Beside the runway: 100 ft right of a 150 ft wide runway.
        [InlineData(1000, 100, 0, false)]
        // Before the threshold: off the runway, unless the threshold is displaced that far.
        [InlineData(-500, 0, 0, false)]
        [InlineData(-500, 0, 600, true)]
        public void IsOnRunwayTakesAlongAndCrossTrack(double alongFt, double rightFt, double displacedFt, bool expected)
        {
            // A runway heading 090 true from a threshold at 51N 0E, 12000 ft long, 150 ft wide.
            double feetPerDegreeLat = 364567.2, feetPerDegreeLon = feetPerDegreeLat * System.Math.Cos(51 * System.Math.PI / 180);
            double lat = 51 - rightFt / feetPerDegreeLat, lon = alongFt / feetPerDegreeLon;

            bool onRunway = GeoHelper.IsOnRunway(lat, lon, 51, 0, 90, 12000, 150, out double along, out double cross, displacedFt);

            Assert.Equal(expected, onRunway);
            Assert.Equal(alongFt, along, 20.0);
            Assert.Equal(rightFt, cross, 10.0);
        }
    }
}
