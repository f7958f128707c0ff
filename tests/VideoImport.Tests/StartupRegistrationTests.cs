/*
 * Checks that StartupRegistration writes the program to the Run key in quotes, keeping the space
 * in Program Files inside one argument, adds --tray, and removes the value when startup is turned
 * off. MemoryRunKey keeps the values in a dictionary, and a missing name reads as null.
 */
using VideoImport.Services.Shell;

namespace VideoImport.Tests;

public class StartupRegistrationTests
{
    /// <summary>The in-memory Run key that IRunKeyStore's comment intends for tests.</summary>
    private sealed class MemoryRunKey : IRunKeyStore
    {
        public Dictionary<string, string> Values { get; } = new();
        public string? GetValue(string name) => Values.GetValueOrDefault(name);
        public void SetValue(string name, string value) => Values[name] = value;
        public void DeleteValue(string name) => Values.Remove(name);
    }

    [Fact]
    public void Start_with_windows_writes_the_quoted_program_with_tray_and_clears_it()
    {
        var runKey = new MemoryRunKey();
        var registration = new StartupRegistration(runKey, @"C:\Program Files\VideoImport\VideoImport.exe");

        registration.SetEnabled(true);
        Assert.True(registration.IsEnabled);
        Assert.Equal("\"C:\\Program Files\\VideoImport\\VideoImport.exe\" --tray", runKey.Values[StartupRegistration.ValueName]);

        registration.SetEnabled(false);
        Assert.False(registration.IsEnabled);
        // Disabling deletes the value rather than leaving it blank.
        Assert.Empty(runKey.Values);
    }
}
