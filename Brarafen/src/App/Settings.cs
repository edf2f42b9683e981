using Brarafen.Core;

namespace Brarafen.App;

/// <summary>Everything Skylight remembers that is not a secret; Store saves it as settings.json.</summary>
public sealed class Settings
{
    /// <summary>False until first-run setup has been completed (Store marks older files as set up).</summary>
    public bool SetupDone { get; set; }
    public bool CodeSetupOffered { get; set; }

    // This PC as a host.
    public bool HostEnabled { get; set; }
    public string HostName { get; set; } = Environment.MachineName;
    /// <summary>Nine digits; AppModel makes a new one when this is not.</summary>
    public string HostID { get; set; } = "";
    public int Port { get; set; } = Skylight.DefaultPort;
    public bool RequireApproval { get; set; } = true;
    public bool RequireVerificationCode { get; set; }
    public bool AllowAudio { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowFiles { get; set; } = true;
    public bool AllowControl { get; set; } = true;
    public bool KeepAwake { get; set; }
    public bool StartAtLogin { get; set; }
    public List<TrustedDevice> TrustedDevices { get; set; } = [];

    // Private Connection.
    public bool PrivateNetworkEnabled { get; set; }
    /// <summary>"tailscale" or "beta".</summary>
    public string NetworkProvider { get; set; } = "tailscale";
    /// <summary>The Skylight Beta service's origin. The real one is not known here: a placeholder, as updates.example is.</summary>
    public string BetaNetworkServer { get; set; } = "https://beta.example";

    // This PC as a viewer.
    public bool ViewerEnabled { get; set; } = true;
    public List<SavedComputer> Computers { get; set; } = [];
    /// <summary>The StreamQuality index: 0 Best, 1 Balanced, 2 Low bandwidth.</summary>
    public int DefaultQuality { get; set; } = (int)StreamQuality.Balanced;
    public bool ViewerAudio { get; set; } = true;
    public bool ViewerClipboard { get; set; } = true;
    public bool SendSystemShortcuts { get; set; }
    public bool ShowStats { get; set; }
    public bool UseHevc { get; set; } = true;
    public bool UseRollingCanvas { get; set; }
    public bool UseLtrRecovery { get; set; }
}

/// <summary>A computer this PC connects to; its password, when saved, is a secret in Store.</summary>
public sealed class SavedComputer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>What was typed: a Skylight ID, or a host name or address with an optional port.</summary>
    public string Address { get; set; } = "";
    /// <summary>The host's Skylight ID once known; "" before.</summary>
    public string HostID { get; set; } = "";
    public bool IsFavorite { get; set; }
    public bool HasPassword { get; set; }
    public DateTime? LastConnected { get; set; }
    /// <summary>The host identity key seen on first connection (hex); a different one later asks first.</summary>
    public string? PinnedKey { get; set; }
    /// <summary>The host identity key (hex) of the host that trusts this device, when it does.</summary>
    public string? TrustedBy { get; set; }
    /// <summary>The host asked for a verification code the last time.</summary>
    public bool RequiresCode { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsTrusted => TrustedBy != null;

    /// <summary>How the computer is reached, as shown under its name: its ID, else its address.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Subtitle => HostID.Length == 9 ? SkylightID.Format(HostID) : Address;
}
