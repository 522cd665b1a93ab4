/*
 * Tests WebApiClient's two calls against the portal peer at PORTAL_CLIENT_URL or a local default.
 * SendClientResults must succeed with a full patient result body, and fail with a message when
 * patientId is missing or the port is unreachable. IsServerOnLine must report port, version and
 * status in its Error text.
 */
using System;
using System.Threading.Tasks;
using WpApi;
using Xunit;

// 009 WebApiClient against the Web Portal Client stand-in (stubs/PortalPeers, started by scripts/services.sh).
public class WpApiTests
{
    /// <summary>
    /// The environment variable lets a run point at another peer; the port parsed from this URL
    /// also builds IsServerOnLine's expected text.
    /// </summary>
    static readonly string Url = Environment.GetEnvironmentVariable("PORTAL_CLIENT_URL") ?? "http://127.0.0.1:5080/";

    [Fact]
    public async Task SendClientResultsPostsPatientResults()
    {
        var data = new { command = WebPortalCommand.PatientResults, patientId = "35eac715-e875-4954-b1d6-b114009e50d2", dob = "1975-12-01", gender = "M",
            data01 = new[] { new { hrcp49 = new { newValue = "67" } } }, data02 = new object[0] };
        var r = await WebApiClient.SendClientResults(data, Url);
        Assert.True(r.Success, r.Error);
        Assert.Null(r.Error);
    }

    [Fact]
    public async Task SendClientResultsReportsRejectionAndNoServer()
    {
        var r = await WebApiClient.SendClientResults(new { command = 1 }, Url);
        Assert.False(r.Success);
        Assert.Equal("Failed patientId is missing", r.Error);

        // Nothing is expected to listen on loopback port 1, so this gives the connect-failure
        // message instead of the peer's rejection.
        r = await WebApiClient.SendClientResults(new { command = 1, patientId = "p" }, "http://127.0.0.1:1/");
        Assert.False(r.Success);
        Assert.StartsWith("Failed to connect to the Web Poral Client. Exception: ", r.Error);
    }

    [Fact]
    public async Task IsServerOnLineReadsVersionReply()
    {
        var r = await WebApiClient.IsServerOnLine(Url);
        Assert.True(r.Success);
        Assert.Equal($"Port# {new Uri(Url).Port}, Version: 1.0.0, Status: True", r.Error);
    }
}
