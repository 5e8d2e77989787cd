/*
 * Checks that switching language changes the localized texts, short code and server status label,
 * that the choice is saved to settings, and how the feed URL carries the language.
 */
using WELLELIN.Properties;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELLELIN.Tests
{
    public class LanguagesTests
    {
        [Theory]
        [InlineData("fr-FR", "fr", "Jouer", "Serveur en ligne")]
        [InlineData("de-DE", "de", "Spielen", "Server online")]
        public void ChangeLanguageGivesThatLanguagesTextsAndSavesIt(string code, string shortCode, string play, string live)
        {
            Languages.ChangeLanguage(code);

            Assert.Equal(shortCode, Languages.ShortLanguageCode);
            Assert.Equal(play, Localization.PLAY);
            Assert.Equal(live, Languages.LocalizeServerStatus(ServerStatus.Live));
            // Reload reads the saved settings back, so the check proves the choice was saved and
            // not only held in memory.
            Settings.Default.Reload();
            Assert.Equal(code, Settings.Default.Language);
        }

        [Fact]
        public void FeedUrlHasALanguageSegmentExceptInEnglish()
        {
            Languages.ChangeLanguage("en-US");
            Assert.Equal("Play", Localization.PLAY);
            Assert.Equal(Consts.FeedHost + "/launcher/news", Consts.FeedUrl("news"));

            Languages.ChangeLanguage("fr-FR");
            Assert.Equal(Consts.FeedHost + "/fr/launcher/news", Consts.FeedUrl("news"));
        }
    }
}
