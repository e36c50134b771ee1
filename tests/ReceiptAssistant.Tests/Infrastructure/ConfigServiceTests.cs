/*
 * Saves a config into a folder of its own, then reads the JSON back. It checks the snake_case
 * keys, the company list, and a trial block whose sig TrialGuard.Verify accepts for the saved
 * date, use count and machine id.
 */
using System.Text.Json;
using ReceiptAssistant.Infrastructure.Config;
using ReceiptAssistant.Infrastructure.License;
using Xunit;

namespace ReceiptAssistant.Tests.Infrastructure;

public sealed class ConfigServiceTests
{
    [Fact]
    public void Save_writes_snake_case_json_with_a_signed_trial()
    {
        // The GUID suffix gives this run its own config location, and finally deletes that folder
        // even when an assertion fails.
        var service = new ConfigService("RA-Tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            var config = TestConfig.New(daysAgo: 3, uses: 2);
            new CompanyService().AddCompany(config, "甲公司");
            service.Save(config);

            using var doc = JsonDocument.Parse(File.ReadAllText(service.ConfigPath));
            var root = doc.RootElement;
            Assert.Equal("甲公司", root.GetProperty("my_company").GetString());
            Assert.Equal("甲公司", root.GetProperty("companies")[0].GetProperty("name").GetString());
            var trial = root.GetProperty("trial");
            Assert.Equal(2, trial.GetProperty("total_uses").GetInt32());
            var sig = trial.GetProperty("sig").GetString();
            // Save signs the trial, so the written sig must verify against the written values.
            Assert.True(TrialGuard.Verify(new TrialSnapshot(
                trial.GetProperty("first_launch_date").GetString()!, 2, TestConfig.MachineId, sig!)));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(service.ConfigPath)!, recursive: true);
        }
    }
}
