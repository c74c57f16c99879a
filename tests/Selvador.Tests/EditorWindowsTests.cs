/*
 * The weather and video playlist editor windows edit their data through HandleClick at their own
 * button positions. Neither constructor touches the pixel texture or the font, so these run
 * without a GraphicsDevice.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador.Data;
using Selvador.UI;
using Xunit;

namespace Selvador.Tests
{
    /// <summary>
    /// The editor is built with a null pixel texture and font, so only HandleClick and its hit
    /// tests are exercised.
    /// </summary>
    public class WeatherEditorTests
    {
        // Window at the origin: toolbar buttons at y 26, effect rows from y 50, 78 high, lines 18 apart.
        private static readonly WeatherEditor Editor = new WeatherEditor(null!, null, new Rectangle(0, 0, 400, 420));

        private static Point Row(int line, int x) => new Point(x + 5, 50 + 1 + line * 18 + 8);

        /// <summary>
        /// One click on the toolbar's add button for the type: x 10 adds Rain, x 75 Snow, and x 140
        /// anything else, Heat in these tests. The click must report a data change.
        /// </summary>
        private static WeatherData DataWith(WeatherType type)
        {
            var data = new WeatherData();
            Assert.True(Editor.HandleClick(new Point(type == WeatherType.Rain ? 10 : type == WeatherType.Snow ? 75 : 140, 30), true, data).DataChanged);
            return data;
        }

        [Fact]
        public void AddButtonsAddEffectsOfTheirType()
        {
            var data = new WeatherData();
            Editor.HandleClick(new Point(75, 30), true, data);
            Assert.Equal(WeatherType.Snow, Assert.Single(data.Effects).Type);
        }

        [Fact]
        public void EnabledBoxTogglesTheEffect()
        {
            var data = DataWith(WeatherType.Rain);
            Editor.HandleClick(Row(0, 6), true, data);
            Assert.False(data.Effects[0].Enabled);
        }

        [Fact]
        public void ChanceButtonsStepTheChancePerMinute()
        {
            var data = DataWith(WeatherType.Rain);
            var result = Editor.HandleClick(Row(1, 194), true, data);
            Assert.True(result.DataChanged);
            Assert.Equal(0.15f, data.Effects[0].ChancePerMinute, 3);
        }

        [Fact]
        public void DurationButtonsKeepMinAtMostMax()
        {
            var data = DataWith(WeatherType.Rain);
            for (int i = 0; i < 8; i++)
                Editor.HandleClick(Row(2, 134), true, data);
            Assert.Equal(70f, data.Effects[0].DurationMin);
            Assert.Equal(70f, data.Effects[0].DurationMax);
            Editor.HandleClick(Row(2, 290), true, data);
            Assert.Equal(65f, data.Effects[0].DurationMin);
            Assert.Equal(65f, data.Effects[0].DurationMax);
        }

        [Fact]
        public void IntensityButtonsStepTheIntensityOfTheType()
        {
            var snow = DataWith(WeatherType.Snow);
            Editor.HandleClick(Row(3, 194), true, snow);
            Assert.Equal(7, snow.Effects[0].SnowIntensity);
            var heat = DataWith(WeatherType.Heat);
            Editor.HandleClick(Row(3, 170), true, heat);
            Assert.Equal(0.4f, heat.Effects[0].HeatIntensity, 3);
        }

        [Fact]
        public void DeleteRemovesTheEffect()
        {
            var data = DataWith(WeatherType.Heat);
            Editor.HandleClick(Row(0, 344), true, data);
            Assert.Empty(data.Effects);
        }

        [Fact]
        public void TestAndStopAreRequestsWithoutDataChange()
        {
            var data = DataWith(WeatherType.Rain);
            var test = Editor.HandleClick(Row(0, 290), true, data);
            Assert.Same(data.Effects[0], test.TestEffect);
            Assert.False(test.DataChanged);
            var stop = Editor.HandleClick(new Point(200, 30), true, data);
            Assert.True(stop.StopWeather);
            Assert.Null(stop.TestEffect);
        }
    }

    public class VideoPlaylistEditorTests
    {
        // Default bounds (300, 90, 520, 400): toolbar at y 118, lists from y 156 in 18-pixel rows,
        // groups at x 306, videos at x 464, repeat -/+ at the row's right end, Done bottom right.
        private static readonly Point LoopPlus = new Point(450, 122);
        /// <summary>
        /// Toolbar points sit at y 122, 4 below the toolbar's top at 118.
        /// </summary>
        private static readonly Point AddGroup = new Point(480, 122);
        private static readonly Point RemoveGroup = new Point(540, 122);
        private static readonly Point AddVideo = new Point(610, 122);
        private static readonly Point RemoveVideo = new Point(670, 122);
        /// <summary>
        /// In the videos column, which starts at x 464, and inside the first row, y 156 to 173.
        /// </summary>
        private static readonly Point FirstVideo = new Point(500, 160);
        private static readonly Point FirstRepeatPlus = new Point(800, 160);
        /// <summary>
        /// Just inside the bottom-right corner of the default bounds, which end at 820, 490.
        /// </summary>
        private static readonly Point Done = new Point(760, 475);

        private static (VideoPlaylistEditor Editor, VideoPlaylistData Playlist) Open(string path)
        {
            // The last argument is a delegate that returns 0 for any input. FromLegacy(path, true)
            // gives one group named "default" holding that single video with a repeat of 1 and a
            // loop count of 0, as the tests below find.
            var editor = new VideoPlaylistEditor(null!, null, null, _ => 0);
            var playlist = VideoPlaylistData.FromLegacy(path, true);
            editor.Open(playlist);
            return (editor, playlist);
        }

        [Fact]
        public void GroupButtonsAddAndRemoveGroups()
        {
            var (editor, playlist) = Open("a.mp4");
            Assert.True(editor.HandleClick(AddGroup, true, false).DataChanged);
            Assert.Equal(2, playlist.Playlists!.Count);
            editor.HandleClick(RemoveGroup, true, false);
            Assert.Equal("default", Assert.Single(playlist.Playlists).Name);
        }

        [Fact]
        public void AddVideoStartsEditingItsPath()
        {
            var (editor, playlist) = Open("a.mp4");
            editor.HandleClick(AddVideo, true, false);
            Assert.True(editor.IsTextEditing);
            // Typing "b.mp4x", then Back, removes the x, and Enter ends editing, leaving the new
            // video's path "b.mp4" after "a.mp4".
            foreach (char c in "b.mp4x")
                editor.HandleTextInput(c, Keys.None);
            editor.HandleTextInput('\0', Keys.Back);
            editor.HandleTextInput('\0', Keys.Enter);
            Assert.False(editor.IsTextEditing);
            Assert.Equal(new[] { "a.mp4", "b.mp4" }, playlist.Playlists![0].Videos!.Select(v => v.VideoPath));
        }

        [Fact]
        public void DoubleClickEditsTheVideoPath()
        {
            var (editor, playlist) = Open("a.mp4");
            // The double click starts editing the existing path with typing at its end: Back drops
            // the "4", and "3" is appended. The path reads "a.mp3" without an Enter, so edits
            // reach the video as they are typed.
            editor.HandleClick(FirstVideo, true, true);
            editor.HandleTextInput('\0', Keys.Back);
            editor.HandleTextInput('3', Keys.D3);
            Assert.Equal("a.mp3", playlist.Playlists![0].Videos![0].VideoPath);
        }

        [Fact]
        public void RemoveVideoRemovesTheSelectedVideo()
        {
            var (editor, playlist) = Open("a.mp4");
            // The first video is selected with a single click before Remove.
            editor.HandleClick(FirstVideo, true, false);
            Assert.True(editor.HandleClick(RemoveVideo, true, false).DataChanged);
            Assert.Empty(playlist.Playlists![0].Videos!);
        }

        [Fact]
        public void RepeatPlusRaisesTheRepeatCount()
        {
            var (editor, playlist) = Open("a.mp4");
            Assert.True(editor.HandleClick(FirstRepeatPlus, true, false).DataChanged);
            Assert.Equal(2, playlist.Playlists![0].Videos![0].Repeat);
        }

        [Fact]
        public void LoopPlusRaisesTheLoopCount()
        {
            var (editor, playlist) = Open("a.mp4");
            editor.HandleClick(LoopPlus, true, false);
            Assert.Equal(1, playlist.LoopCount);
        }

        [Fact]
        public void DoneClosesTheWindow()
        {
            var (editor, _) = Open("a.mp4");
            Assert.True(editor.HandleClick(Done, true, false).Closed);
            Assert.False(editor.IsOpen);
        }
    }
}
