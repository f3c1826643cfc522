using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities;

/// <summary>The release channel the firmware queries ask for: the one saved at onboarding, else none.</summary>
public class ReleaseChannelProvider : IChannelProvider
{
    private readonly IKeyValueDatabase database;

    public ReleaseChannelProvider(IKeyValueDatabase database)
    {
        this.database = database;
    }

    public string Channel
    {
        get
        {
            // Read on every access, so a channel saved later is used at once; a blank or
            // whitespace value counts as unset.
            var channel = database.Read(Keys.ReleaseChannel);
            return string.IsNullOrWhiteSpace(channel) ? IChannelProvider.ChannelFallback : channel;
        }
    }
}
