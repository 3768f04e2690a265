using System;
using CynoTra.Models;

namespace CynoTra.Services;

/// <summary>
/// The one live settings instance. Update saves it and raises SettingsChanged with that instance.
/// </summary>
public interface IAppSettingsStore
{
    AppSettings Current { get; }
    event EventHandler<AppSettings> SettingsChanged;
    void Update(Action<AppSettings> mutator);
    void Reload();
}
