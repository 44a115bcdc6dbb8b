/*
 * A key with no entry in the app strings comes back unchanged from the static lookup, from the
 * localization indexer, and from the live text converter when it is given an unset value.
 */
using System.Globalization;
using System.Windows;
using SoundBoard.App.Services;

namespace SoundBoard.Tests;

public class DesktopTextTests
{
    [Fact]
    public void KeyMissingFromAppStringsComesBackAsTheKey()
    {
        const string key = "Some_missing_key";

        Assert.Equal(key, DesktopText.Get(key));
        Assert.Equal(key, DesktopLocalization.Instance[key]);
        Assert.Equal(key, LiveTextConverter.Instance.Convert([DependencyProperty.UnsetValue], typeof(string), key, CultureInfo.InvariantCulture));
    }
}
