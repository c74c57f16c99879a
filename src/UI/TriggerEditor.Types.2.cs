/*
 * Defines data-only types nested in TriggerEditor: a readonly struct that bundles the string id
 * lists and selector option sets the editor picks values from, a class that holds the screen
 * rectangle of every label and button in the editor, and two enums whose None member is the zero
 * default. None of these types contains logic. Each constructor only copies its arguments into
 * get-only properties, so an instance keeps the same values for its whole life. Any change to what
 * the editor offers or where it draws something therefore happens where these objects are built,
 * not here.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Selvador.ModTooling;

namespace Selvador.UI;

public sealed partial class TriggerEditor
{
    public readonly partial struct TriggerEditorLists
    {
        /// <summary>
        /// Each argument is stored exactly as passed. The lists are not copied, trimmed or checked
        /// for null, so a null list stays null, and a caller that later changes the collection
        /// behind an IReadOnlyList will see that change here. Because the struct is readonly,
        /// copying it copies only the references, so every copy shares the same lists and
        /// dictionaries.
        /// </summary>
        public TriggerEditorLists(
            IReadOnlyList<string> events,
            IReadOnlyList<string> conditionTypes,
            IReadOnlyList<string> actionTypes,
            IReadOnlyList<string> entityIds,
            IReadOnlyList<string> itemIds,
            IReadOnlyList<string> dialogueIds,
            IReadOnlyList<string> animationIds,
            IReadOnlyList<string> audioFiles,
            IReadOnlyList<string> keyNames,
            IReadOnlyList<string> presentationIds,
            IReadOnlyList<string> inputActions,
            IReadOnlyList<string> triggerIds,
            IReadOnlyList<SelectorOption> itemOptions,
            IReadOnlyList<SelectorOption> entityOptions,
            IReadOnlyList<SelectorOption> animatedEntityOptions,
            IReadOnlyList<SelectorOption> triggerOptions,
            IReadOnlyDictionary<string, IReadOnlyList<SelectorOption>> entityAnimationOptions,
            IReadOnlyList<SelectorOption> modifiableTileOptions,
            IReadOnlyDictionary<string, IReadOnlyList<SelectorOption>> modifiableTileAttributeOptions)
        {
            Events = events;
            ConditionTypes = conditionTypes;
            ActionTypes = actionTypes;
            EntityIds = entityIds;
            ItemIds = itemIds;
            DialogueIds = dialogueIds;
            AnimationIds = animationIds;
            AudioFiles = audioFiles;
            KeyNames = keyNames;
            PresentationIds = presentationIds;
            InputActions = inputActions;
            TriggerIds = triggerIds;
            // The SelectorOption lists are kept next to the plain string lists with no check that
            // they match. For example, ItemOptions may hold a different number of entries than
            // ItemIds.
            ItemOptions = itemOptions;
            EntityOptions = entityOptions;
            AnimatedEntityOptions = animatedEntityOptions;
            TriggerOptions = triggerOptions;
            // Both dictionaries are keyed by string and stored as given. Their keys are not
            // checked against EntityIds, ModifiableTileOptions or any other list, so a lookup can
            // miss even when the id appears elsewhere in this struct.
            EntityAnimationOptions = entityAnimationOptions;
            ModifiableTileOptions = modifiableTileOptions;
            ModifiableTileAttributeOptions = modifiableTileAttributeOptions;
        }
    }

    /// <summary>
    /// Holds one rectangle for each label and button, all set once through the constructor.
    /// Rectangle is a value type, so each getter returns a copy. Changing a returned rectangle
    /// never moves the stored one; moving a control means building a new Layout.
    /// </summary>
    private sealed class Layout
    {
        /// <summary>
        /// The top group: title, add and delete buttons for triggers, the trigger list area and the
        /// body area that the sections below share.
        /// </summary>
        public Rectangle TitleRect { get; }
        public Rectangle AddTrigger { get; }
        public Rectangle DeleteTrigger { get; }
        public Rectangle ListRect { get; }
        public Rectangle BodyRect { get; }

        /// <summary>
        /// The event section has a label, Prev and Next buttons, Add and Remove, its own list area
        /// with Up and Down, a type row with a help rectangle, a target row and the enabled toggle.
        /// </summary>
        public Rectangle EventLabel { get; }
        public Rectangle EventPrev { get; }
        public Rectangle EventNext { get; }
        public Rectangle EventAdd { get; }
        public Rectangle EventRemove { get; }
        public Rectangle EventListRect { get; }
        public Rectangle EventUp { get; }
        public Rectangle EventDown { get; }
        public Rectangle EventTypeLabel { get; }
        public Rectangle EventTypeHelp { get; }
        public Rectangle EventTypePrev { get; }
        public Rectangle EventTypeNext { get; }
        public Rectangle TargetLabel { get; }
        public Rectangle TargetPrev { get; }
        public Rectangle TargetNext { get; }
        public Rectangle EnabledToggle { get; }

        /// <summary>
        /// Room, Rect and Timer each pair a label with Minus and Plus buttons. Rect has one pair
        /// for each of X, Y, W and H, so it holds four pairs under one label.
        /// </summary>
        public Rectangle RoomLabel { get; }
        public Rectangle RoomMinus { get; }
        public Rectangle RoomPlus { get; }
        public Rectangle RectLabel { get; }
        public Rectangle RectXMinus { get; }
        public Rectangle RectXPlus { get; }
        public Rectangle RectYMinus { get; }
        public Rectangle RectYPlus { get; }
        public Rectangle RectWMinus { get; }
        public Rectangle RectWPlus { get; }
        public Rectangle RectHMinus { get; }
        public Rectangle RectHPlus { get; }
        public Rectangle TimerLabel { get; }
        public Rectangle TimerMinus { get; }
        public Rectangle TimerPlus { get; }

        /// <summary>
        /// The condition section repeats the event section's list and type controls, then adds an
        /// entity row with an Edit button and a value row.
        /// </summary>
        public Rectangle CondLabel { get; }
        public Rectangle CondPrev { get; }
        public Rectangle CondNext { get; }
        public Rectangle CondAdd { get; }
        public Rectangle CondRemove { get; }
        public Rectangle CondListRect { get; }
        public Rectangle CondUp { get; }
        public Rectangle CondDown { get; }
        public Rectangle CondTypeLabel { get; }
        public Rectangle CondTypeHelp { get; }
        public Rectangle CondTypePrev { get; }
        public Rectangle CondTypeNext { get; }
        public Rectangle CondEntityLabel { get; }
        public Rectangle CondEntityPrev { get; }
        public Rectangle CondEntityNext { get; }
        public Rectangle CondEntityEdit { get; }
        public Rectangle CondValueLabel { get; }
        public Rectangle CondValuePrev { get; }
        public Rectangle CondValueNext { get; }

        /// <summary>
        /// The action section has the same shape as the condition section. It adds a volume row, an
        /// X and Y position row under ActPosLabel, and a Minus/Plus pair for the room.
        /// </summary>
        public Rectangle ActLabel { get; }
        public Rectangle ActPrev { get; }
        public Rectangle ActNext { get; }
        public Rectangle ActAdd { get; }
        public Rectangle ActRemove { get; }
        public Rectangle ActListRect { get; }
        public Rectangle ActUp { get; }
        public Rectangle ActDown { get; }
        public Rectangle ActTypeLabel { get; }
        public Rectangle ActTypeHelp { get; }
        public Rectangle ActTypePrev { get; }
        public Rectangle ActTypeNext { get; }
        public Rectangle ActEntityLabel { get; }
        public Rectangle ActEntityPrev { get; }
        public Rectangle ActEntityNext { get; }
        public Rectangle ActEntityEdit { get; }
        public Rectangle ActValueLabel { get; }
        public Rectangle ActValuePrev { get; }
        public Rectangle ActValueNext { get; }
        public Rectangle ActVolumeLabel { get; }
        public Rectangle ActVolumePrev { get; }
        public Rectangle ActVolumeNext { get; }
        public Rectangle ActPosLabel { get; }
        public Rectangle ActXMinus { get; }
        public Rectangle ActXPlus { get; }
        public Rectangle ActYMinus { get; }
        public Rectangle ActYPlus { get; }
        public Rectangle ActRoomMinus { get; }
        public Rectangle ActRoomPlus { get; }

        /// <summary>
        /// Every parameter has the same type, so the constructor depends only on argument order. If
        /// two arguments are swapped at a call site, the code still compiles and two controls
        /// quietly trade places. Named arguments at call sites keep the mapping visible. No
        /// rectangle is checked, so overlapping or empty rectangles are stored as given.
        /// </summary>
        public Layout(
            Rectangle titleRect,
            Rectangle addTrigger,
            Rectangle deleteTrigger,
            Rectangle listRect,
            Rectangle bodyRect,
            Rectangle eventLabel,
            Rectangle eventPrev,
            Rectangle eventNext,
            Rectangle eventAdd,
            Rectangle eventRemove,
            Rectangle eventListRect,
            Rectangle eventUp,
            Rectangle eventDown,
            Rectangle eventTypeLabel,
            Rectangle eventTypeHelp,
            Rectangle eventTypePrev,
            Rectangle eventTypeNext,
            Rectangle targetLabel,
            Rectangle targetPrev,
            Rectangle targetNext,
            Rectangle enabledToggle,
            Rectangle roomLabel,
            Rectangle roomMinus,
            Rectangle roomPlus,
            Rectangle rectLabel,
            Rectangle rectXMinus,
            Rectangle rectXPlus,
            Rectangle rectYMinus,
            Rectangle rectYPlus,
            Rectangle rectWMinus,
            Rectangle rectWPlus,
            Rectangle rectHMinus,
            Rectangle rectHPlus,
            Rectangle timerLabel,
            Rectangle timerMinus,
            Rectangle timerPlus,
            Rectangle condLabel,
            Rectangle condPrev,
            Rectangle condNext,
            Rectangle condAdd,
            Rectangle condRemove,
            Rectangle condListRect,
            Rectangle condUp,
            Rectangle condDown,
            Rectangle condTypeLabel,
            Rectangle condTypeHelp,
            Rectangle condTypePrev,
            Rectangle condTypeNext,
            Rectangle condEntityLabel,
            Rectangle condEntityPrev,
            Rectangle condEntityNext,
            Rectangle condEntityEdit,
            Rectangle condValueLabel,
            Rectangle condValuePrev,
            Rectangle condValueNext,
            Rectangle actLabel,
            Rectangle actPrev,
            Rectangle actNext,
            Rectangle actAdd,
            Rectangle actRemove,
            Rectangle actListRect,
            Rectangle actUp,
            Rectangle actDown,
            Rectangle actTypeLabel,
            Rectangle actTypeHelp,
            Rectangle actTypePrev,
            Rectangle actTypeNext,
            Rectangle actEntityLabel,
            Rectangle actEntityPrev,
            Rectangle actEntityNext,
            Rectangle actEntityEdit,
            Rectangle actValueLabel,
            Rectangle actValuePrev,
            Rectangle actValueNext,
            Rectangle actVolumeLabel,
            Rectangle actVolumePrev,
            Rectangle actVolumeNext,
            Rectangle actPosLabel,
            Rectangle actXMinus,
            Rectangle actXPlus,
            Rectangle actYMinus,
            Rectangle actYPlus,
            Rectangle actRoomMinus,
            Rectangle actRoomPlus)
        {
            // The assignments follow the parameter order one to one. Adding a control means adding
            // a property, a parameter, an assignment and an argument at each call site; if any of
            // these is left out, the property stays at the default empty Rectangle.
            TitleRect = titleRect;
            AddTrigger = addTrigger;
            DeleteTrigger = deleteTrigger;
            ListRect = listRect;
            BodyRect = bodyRect;
            EventLabel = eventLabel;
            EventPrev = eventPrev;
            EventNext = eventNext;
            EventAdd = eventAdd;
            EventRemove = eventRemove;
            EventListRect = eventListRect;
            EventUp = eventUp;
            EventDown = eventDown;
            EventTypeLabel = eventTypeLabel;
            EventTypeHelp = eventTypeHelp;
            EventTypePrev = eventTypePrev;
            EventTypeNext = eventTypeNext;
            TargetLabel = targetLabel;
            TargetPrev = targetPrev;
            TargetNext = targetNext;
            EnabledToggle = enabledToggle;
            RoomLabel = roomLabel;
            RoomMinus = roomMinus;
            RoomPlus = roomPlus;
            RectLabel = rectLabel;
            RectXMinus = rectXMinus;
            RectXPlus = rectXPlus;
            RectYMinus = rectYMinus;
            RectYPlus = rectYPlus;
            RectWMinus = rectWMinus;
            RectWPlus = rectWPlus;
            RectHMinus = rectHMinus;
            RectHPlus = rectHPlus;
            TimerLabel = timerLabel;
            TimerMinus = timerMinus;
            TimerPlus = timerPlus;
            CondLabel = condLabel;
            CondPrev = condPrev;
            CondNext = condNext;
            CondAdd = condAdd;
            CondRemove = condRemove;
            CondListRect = condListRect;
            CondUp = condUp;
            CondDown = condDown;
            CondTypeLabel = condTypeLabel;
            CondTypeHelp = condTypeHelp;
            CondTypePrev = condTypePrev;
            CondTypeNext = condTypeNext;
            CondEntityLabel = condEntityLabel;
            CondEntityPrev = condEntityPrev;
            CondEntityNext = condEntityNext;
            CondEntityEdit = condEntityEdit;
            CondValueLabel = condValueLabel;
            CondValuePrev = condValuePrev;
            CondValueNext = condValueNext;
            ActLabel = actLabel;
            ActPrev = actPrev;
            ActNext = actNext;
            ActAdd = actAdd;
            ActRemove = actRemove;
            ActListRect = actListRect;
            ActUp = actUp;
            ActDown = actDown;
            ActTypeLabel = actTypeLabel;
            ActTypeHelp = actTypeHelp;
            ActTypePrev = actTypePrev;
            ActTypeNext = actTypeNext;
            ActEntityLabel = actEntityLabel;
            ActEntityPrev = actEntityPrev;
            ActEntityNext = actEntityNext;
            ActEntityEdit = actEntityEdit;
            ActValueLabel = actValueLabel;
            ActValuePrev = actValuePrev;
            ActValueNext = actValueNext;
            ActVolumeLabel = actVolumeLabel;
            ActVolumePrev = actVolumePrev;
            ActVolumeNext = actVolumeNext;
            ActPosLabel = actPosLabel;
            ActXMinus = actXMinus;
            ActXPlus = actXPlus;
            ActYMinus = actYMinus;
            ActYPlus = actYPlus;
            ActRoomMinus = actRoomMinus;
            ActRoomPlus = actRoomPlus;
        }
    }

    /// <summary>
    /// Names which part of a player position is meant, with None for no part. The Room, X and Y
    /// members match the room and X/Y step controls grouped under ActPos in Layout.
    /// </summary>
    private enum PlayerPosField
    {
        /// <summary>
        /// None is given the value zero, so default(PlayerPosField) and any field that has not been
        /// assigned read as None.
        /// </summary>
        None = 0,
        /// <summary>
        /// Room, X and Y get 1, 2 and 3 implicitly. Inserting a member before them renumbers the
        /// ones that follow, which matters to any code that stores or compares the numeric values.
        /// </summary>
        Room,
        X,
        Y
    }

    /// <summary>
    /// Names which selector dropdown kind is meant, with None for none.
    /// </summary>
    private enum SelectorDropdownKind
    {
        /// <summary>
        /// As with PlayerPosField, None is the zero value, so a default-initialised field means no
        /// dropdown kind.
        /// </summary>
        None = 0,
        /// <summary>
        /// EventTarget, ConditionValue, ActionEntity and ActionValue line up by name with the
        /// Target, CondValue, ActEntity and ActValue rows in Layout. Recipe has no row of that name
        /// in Layout.
        /// </summary>
        EventTarget,
        ConditionValue,
        ActionEntity,
        ActionValue,
        Recipe
    }
}
