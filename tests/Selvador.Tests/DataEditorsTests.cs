/*
 * The animated entity, character, dialogue and presenter windows as the running game joins them:
 * the real Take1Game, the window shown, a press routed through TryHandleTopmostEditorWindowClick at
 * a button from the editor's own layout, and the edit read back from the Data/game.json it saved.
 * Each test runs in a temporary copy of Data/.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Selvador;
using Selvador.Data;
using Selvador.World;
using Xunit;

namespace Selvador.Tests;

[Collection("Graphics")]
public sealed class DataEditorsTests : IDisposable
{
    private readonly TempDataFolder _data = new();

    public void Dispose() => _data.Dispose();

    private const string Clipboard = "HELLO THERE";

    // Shows the window, puts Clipboard on the clipboard, presses the centre of each named layout
    // rectangle in turn (a name of a Keys value is typed into the editor's HandleTextInput instead)
    // and returns the saved data.
    private static GameData Press(string kindName, string editorField, params string[] buttons)
    {
        using var game = new Take1Game();
        typeof(Take1Game).GetMethod("SetEditorMode", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(game, new object[] { true });
        GameStartTests.RunFrames(game, 2);
        Assert.True(Selvador.UI.ClipboardHelper.TrySetText(Clipboard));
        object editor = GameStartTests.Field<object>(game, editorField);
        object layout = editor.GetType().GetMethod("BuildLayout", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(editor, null)!;
        var kindType = typeof(Take1Game).GetNestedType("EditorWindowKind", BindingFlags.NonPublic)!;
        var kind = Enum.Parse(kindType, kindName);
        foreach (string set in new[] { "_visibleWindows", "_windowZOrder" })
        {
            object windows = GameStartTests.Field<object>(game, set);
            windows.GetType().GetMethod("Remove", new[] { kindType })!.Invoke(windows, new[] { kind });
            windows.GetType().GetMethod("Add", new[] { kindType })!.Invoke(windows, new[] { kind });
        }
        var room = GameStartTests.Field<WorldManager>(game, "_world").CurrentRoom;
        foreach (string button in buttons)
        {
            if (Enum.TryParse<Keys>(button, out var key))
            {
                editor.GetType().GetMethod("HandleTextInput")!.Invoke(editor, new object[] { button[0], key });
                continue;
            }
            var pos = ((Rectangle)layout.GetType().GetField(button)!.GetValue(layout)!).Center;
            var mouse = new MouseState(pos.X, pos.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
            var consumed = typeof(Take1Game).GetMethod("TryHandleTopmostEditorWindowClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(game, new object[] { pos, room, default(KeyboardState), mouse, default(MouseState) });
            Assert.True((bool)consumed!);
        }
        return GameDataLoader.LoadFromFile("Data/game.json");
    }

    // The editor seeds an empty template list with the panel's template; New appends a second.
    // An animation added after one is removed gets an id of its own.
    [Fact]
    public void AnimatedEntityNewTemplateIsSaved()
    {
        var saved = Press("AnimatedEntityEditor", "_animatedEntityEditor", "NewTemplate", "AnimAdd", "AnimPrev", "AnimRemove", "AnimAdd")
            .AnimatedEntityTemplates;
        Assert.Equal(2, saved.Count);
        Assert.Equal(new[] { "anim_2", "anim_3" }, saved[1].Animations.Select(a => a.Id));
    }

    [Fact]
    public void CharacterGloveColourStepIsSaved()
    {
        byte before = GameDataLoader.LoadFromFile("Data/game.json").CharacterCustomization.GloveColorDark.R;
        var saved = Press("CharacterEditor", "_characterEditor", "GloveDarkR_Plus");
        Assert.Equal(Math.Min(255, before + 5), saved.CharacterCustomization.GloveColorDark.R);
    }

    // The dialogue and presenter editors start an empty list with one default entry.
    [Fact]
    public void DialogueSpeechAddIsSaved()
    {
        Assert.Equal(2, Press("DialogueEditor", "_dialogueEditor", "SpeechAdd").DialogueList.Count);
    }

    // Add selects the new message, whose text Paste sets.
    [Fact]
    public void DialoguePastePutsTheClipboardIntoTheMessage()
    {
        Assert.Equal(Clipboard, Press("DialogueEditor", "_dialogueEditor", "MessageAdd", "TextPaste").DialogueList[0].Speech[1].Text);
    }

    // Deleting the sequence being edited ends the text editing, so a key typed next does not throw.
    [Fact]
    public void PresentationAddIsSaved()
    {
        Assert.Equal(2, Press("PresenterEditor", "_presenterEditor", "PresentationAdd", "SequenceAdd", "TextEditorRect", "TextPaste", "SequenceDelete", "A").Presentations.Count);
    }
}
