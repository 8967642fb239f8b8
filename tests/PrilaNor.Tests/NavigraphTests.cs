/*
 * Checks NavigraphService's lookups against the navdata database that TestEnvironment builds from
 * navdata.sql. It queries both through the shared web server's /navigraph routes and by calling
 * the service directly. The constructor ensures the environment before building the service, so
 * the database file exists before any test queries it.
 */
using System.Linq;
using PrilaNor.Navigraph;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;

namespace PrilaNor.Tests
{
    public class NavigraphTests
    {
        private readonly NavigraphService _navigraph;

        public NavigraphTests()
        {
            TestEnvironment.Ensure();
            _navigraph = new NavigraphService(GlobalWebServer.GetInstance());
        }

        [Fact]
        public void FrequencyRouteAnswersTheAirportsFrequencies()
        {
            // The identifier is lowercase, so the route must match the stored airport code without
            // regard to case for the five rows to come back.
            var body = TestEnvironment.GetJson("/navigraph/freq/egll");

            Assert.Equal(5, body.Count());
            Assert.Contains(body, f => (string)f["communication_type"] == "TWR" && (double)f["communication_frequency"] == 118.505);
            // Only 8.33 kHz channels ('C'): the 'V' ATIS row is left out.
            Assert.All(body, f => Assert.Equal("C", (string)f["frequency_units"]));
        }

        [Fact]
        public void FrequenciesNearAPositionAreOrderedByDistanceAndFiltered()
        {
            // Near Heathrow: Heathrow's stations only (Schiphol is 199 NM away); ground stations are not listed.
            var near = _navigraph.GetFrequenciesForLocation(51.47, -0.45, 50);
            Assert.NotEmpty(near);
            Assert.All(near, f => Assert.Equal("EGLL", f["airport_identifier"]));
            Assert.DoesNotContain(near, f => (string)f["communication_type"] == "GND");
            Assert.True((double)near[0]["distance_nm"] < 1);

            // The fourth argument limits the rows: 3 gives exactly three, while 100 leaves room
            // for both airports within 250 NM.
            var both = _navigraph.GetFrequenciesForLocation(51.47, -0.45, 250, 100);
            Assert.Contains(both, f => (string)f["airport_identifier"] == "EHAM");
            // Comparing the distances with a sorted copy of themselves proves ascending order
            // without hard-coding any one distance.
            Assert.Equal(both.Select(f => (double)f["distance_nm"]).OrderBy(d => d), both.Select(f => (double)f["distance_nm"]));
            Assert.Equal(3, _navigraph.GetFrequenciesForLocation(51.47, -0.45, 250, 3).Length);
        }

        [Fact]
        public void ProceduresRunwaysAndAirportsAnswerTheirRows()
        {
            var sid = _navigraph.GetSidForAirport("egll", "bpk7g");
            // Rows come back in seqno order (10, 20, 30), and lowercase airport and procedure
            // names still match.
            Assert.Equal(new[] { 10L, 20L, 30L }, sid.Select(r => (long)r["seqno"]));
            Assert.Equal("SPY", _navigraph.GetStarForAirport("EHAM", "SUGOL1A")[1]["waypoint_identifier"]);
            var runway = _navigraph.GetRunwayForAirport("EGLL", "RW27R").Single();
            Assert.Equal(269.67, (double)runway["runway_true_bearing"]);
            Assert.Equal("SCHIPHOL", _navigraph.GetAirport("eham").Single()["airport_name"]);

            // Unknown airports and runways give empty results rather than null or an exception.
            Assert.Empty(_navigraph.GetAirport("ZZZZ"));
            Assert.Empty(_navigraph.GetFrequenciesForAirport("ZZZZ"));
            Assert.Empty(_navigraph.GetRunwayForAirport("EGLL", "RW01"));
        }
    }
}
