/*
 * The trigger editor edits the trigger set through HandleClick at the positions BuildLayout gives
 * its controls. The constructor and HandleClick never touch the pixel texture or the font, so the
 * editor is built without a GraphicsDevice.
 */
using Microsoft.Xna.Framework;
using Selvador.Data;
using Selvador.UI;
using Xunit;
using static Selvador.UI.TriggerEditor;

namespace Selvador.Tests
{
    public class TriggerEditorTests
    {
        // Window at the origin, 1000 x 600: Add at (6,28), Del at (124,28), the event type label
        // at (742,94) with its dropdown rows from y 116, 18 apart.
        private static readonly Point AddButton = new Point(10, 30);
        private static readonly Point DelButton = new Point(130, 30);

        private static TriggerEditorLists Lists()
        {
            var none = new List<string>();
            var noOptions = new List<SelectorOption>();
            var noMap = new Dictionary<string, IReadOnlyList<SelectorOption>>();
            return new TriggerEditorLists(
                new List<string> { "on_game_load", "action_entity", "approach_entity", "on_enter_room" },
                new List<string> { "player_has_item", "flag" },
                new List<string> { "trigger_dialogue", "set_flag" },
                none, none, none, none, none, none, none, none, none, none,
                noOptions, noOptions, noOptions, noOptions, noMap, noOptions, noMap,
                new Dictionary<int, string>());
        }

        private static UiResult Click(TriggerEditor editor, Point pos, TriggerSetData data)
            => editor.HandleClick(pos, true, data, Lists(), 2, false);

        [Fact]
        public void AddThenPickEventTypeFromDropdown()
        {
            var editor = new TriggerEditor(null!, null!, new Rectangle(0, 0, 1000, 600));
            var data = new TriggerSetData();

            var added = Click(editor, AddButton, data);
            Assert.True(added.DataChanged);
            TriggerData trigger = Assert.Single(data.Triggers);
            Assert.Equal("trigger_1", trigger.Id);
            Assert.Equal("action_entity", Assert.Single(trigger.Events).TriggerEvent);

            Assert.False(Click(editor, new Point(750, 100), data).DataChanged);
            var picked = Click(editor, new Point(750, 116 + 3 * 18 + 5), data);
            Assert.True(picked.DataChanged);
            Assert.Equal("on_enter_room", trigger.Events[0].TriggerEvent);
        }

        [Fact]
        public void DelRemovesTheSelectedTrigger()
        {
            var editor = new TriggerEditor(null!, null!, new Rectangle(0, 0, 1000, 600));
            var data = new TriggerSetData();
            Click(editor, AddButton, data);
            Click(editor, AddButton, data);
            Assert.Equal(1, Click(editor, new Point(500, 300), data).SelectedTriggerIndex);

            var result = Click(editor, DelButton, data);
            Assert.True(result.Consumed && result.DataChanged);
            Assert.Equal("trigger_1", Assert.Single(data.Triggers).Id);
            Assert.Equal(0, result.SelectedTriggerIndex);
        }
    }
}
