using System;
using System.IO;

namespace ValraVan.Secrets.Local;


/// <summary>
/// This default is the same path AddLocalSecrets falls back to. That method always sets FilePath
/// explicitly.
/// </summary>
public sealed class LocalSecretOptions
{
    /// <summary>
    /// Deliberately the user's .valravan directory rather than the application's own config
    /// directory, so the store can be reached during bootstrap.
    /// </summary>
    public string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".valravan",
        "secrets.enc");
}
