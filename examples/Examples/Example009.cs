// 009 WebApiClient against the Web Portal Client stand-in (stubs/PortalPeers on port 5080).
using System;
using System.Threading.Tasks;
using WpApi;

static class Example009
{
    public static async Task<int> Run()
    {
        string url = "http://127.0.0.1:5080/";
        var online = await WebApiClient.IsServerOnLine(url);
        Console.WriteLine($"online: {online.Success} ({online.Error})");

        // An anonymous payload carrying the PatientResults command, the patient details and two
        // data sets, each with one newValue.
        var results = new
        {
            command = WebPortalCommand.PatientResults,
            patientId = "35eac715-e875-4954-b1d6-b114009e50d2",
            dob = "1975-12-01",
            gender = "M",
            data01 = new[] { new { hrcp49 = new { newValue = "67" } } },
            data02 = new[] { new { hrcp49 = new { newValue = "78" } } },
        };
        var sent = await WebApiClient.SendClientResults(results, url);
        Console.WriteLine($"results sent: {sent.Success}");
        // Sends a payload with command None to show the failure path; its result is printed but
        // does not affect the exit code.
        var rejected = await WebApiClient.SendClientResults(new { command = WebPortalCommand.None }, url);
        Console.WriteLine($"bad command: {rejected.Success} ({rejected.Error})");
        // Returns 0 only when both the online check and the results send succeed.
        return online.Success && sent.Success ? 0 : 1;
    }
}
