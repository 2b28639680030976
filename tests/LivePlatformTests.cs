/*
 * Checks that LivePlatform.ById(...).Address turns a handle or a full link into one canonical chat
 * address per platform. Empty input, plain http, a foreign host and wrongly shaped ids return
 * null.
 */
using System;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class LivePlatformTests {
        [Theory]
        [InlineData("tiktok", "@someone", "https://www.tiktok.com/@someone/live")]
        [InlineData("tiktok", "https://tiktok.com/@someone/live/", "https://www.tiktok.com/@someone/live")]
        [InlineData("twitch", "https://www.twitch.tv/SomeChannel", "https://www.twitch.tv/popout/somechannel/chat")]
        [InlineData("twitcasting", "c:example", "https://twitcasting.tv/c:example")]
        [InlineData("nicolive", "https://live.nicovideo.jp/watch/lv123456789", "https://live.nicovideo.jp/watch/lv123456789")]
        public void InputBecomesTheCanonicalChatAddress(string platform, string input, string expected) {
            // AbsoluteUri is compared, so Address itself must normalise, as when the Twitch case
            // lowercases SomeChannel.
            Assert.Equal(expected, LivePlatform.ById(platform).Address(input).AbsoluteUri);
        }

        [Theory]
        [InlineData("tiktok", "")]
        [InlineData("tiktok", "http://www.tiktok.com/@someone/live")]
        [InlineData("twitch", "https://evil.example/popout/x/chat")]
        [InlineData("twitcasting", "user/")]
        [InlineData("nicolive", "sm12345")]
        [InlineData("youtube", "abcdefghijk")]
        public void BadInputIsRefused(string platform, string input) {
            Assert.Null(LivePlatform.ById(platform).Address(input));
        }
    }
}
