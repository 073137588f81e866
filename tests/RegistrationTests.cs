using System;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace MIDIController.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void AnInvalidCodeIsRefusedAndNotStored()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MIDIController", false);
            using var app = new AppSession();
            var random = new byte[48];
            new Random(7).NextBytes(random);

            foreach (string code in new[] { "", "not base64!", Convert.ToBase64String(random) })
            {
                app.Send(JsonSerializer.Serialize(new { type = "register", code }));
            }
            Assert.True(AppSession.WaitUntil(() => Array.FindAll(app.Lines, l => l.StartsWith("post ")).Length == 3));
            foreach (string line in Array.FindAll(app.Lines, l => l.StartsWith("post ")))
            {
                using var result = JsonDocument.Parse(line.Substring("post ".Length));
                Assert.Equal("register-result", result.RootElement.GetProperty("type").GetString());
                Assert.False(result.RootElement.GetProperty("success").GetBoolean());
                Assert.Equal("激活码无效、机器码不匹配或已过期！", result.RootElement.GetProperty("errorMsg").GetString());
            }

            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\MIDIController")?.GetValue("LicenseKey"));
            using var status = JsonDocument.Parse(MainForm.GetRegistrationStatusJson());
            Assert.False(status.RootElement.GetProperty("registered").GetBoolean());
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", status.RootElement.GetProperty("machineCode").GetString());
        }

        [Fact]
        public void LicenseContentMustNameThisMachineAFutureExpiryAndOneSeparator()
        {
            MethodInfo verify = typeof(MainForm).GetMethod("VerifyLicenseContent", BindingFlags.Static | BindingFlags.NonPublic)!;
            string machineCode = MainForm.GetMachineCode();
            string future = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss");
            string past = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");

            foreach (string plainText in new[]
            {
                "0000-0000-0000-0000|" + future,
                machineCode + "|" + past,
                machineCode + "|" + DateTime.Now.AddYears(1).ToString("yyyy/MM/dd HH:mm"),
                machineCode + "|" + future + "|x",
            })
            {
                Assert.False((bool)verify.Invoke(null, new object[] { plainText, "" }), plainText);
            }
        }
    }
}
