/*
 * The whole game.json model: settings, tileset lists, room maps, entities, animated entities,
 * checkpoints, dialogue, presentations, triggers, character customization and weather. Every list
 * and object starts empty rather than null, so a file that omits a part still loads into
 * something the game and the editors can walk and extend.
 */
namespace Selvador.Data;

public sealed class GameData
{
    public GameSettingsData Settings { get; set; } = new();
    public TilesetData Tileset { get; set; } = new();
    public List<RoomMapData> RoomMaps { get; set; } = new();
    public List<EntityData> Entities { get; set; } = new();
    public List<AnimatedEntityData> AnimatedEntities { get; set; } = new();
    public List<AnimatedEntityData> AnimatedEntityTemplates { get; set; } = new();
    public List<CheckpointData> Checkpoints { get; set; } = new();
    public List<ChatLineData> ChatLines { get; set; } = new();
    public List<DialogueLinkData> DialogueLinks { get; set; } = new();
    public List<DialogueSetData> DialogueList { get; set; } = new();
    public List<string> DialogueSources { get; set; } = new();
    public List<PresentationData> Presentations { get; set; } = new();
    public TriggerSetData Triggers { get; set; } = new();
    public CharacterCustomizationData CharacterCustomization { get; set; } = new();
    public WeatherData Weather { get; set; } = new();
}

/// <summary>
/// Screen, map grid, start position, inventory and post-processing settings. MapWidth and
/// MapHeight give the room grid, in which room id = row * MapWidth + column.
/// </summary>
public sealed class GameSettingsData
{
    public int VirtualWidth { get; set; } = 480;
    public int VirtualHeight { get; set; } = 270;
    public int TileSize { get; set; } = 16;
    public int MapWidth { get; set; } = 1;
    public int MapHeight { get; set; } = 1;
    public int StartRoomId { get; set; }
    public int StartX { get; set; }
    public int StartY { get; set; }
    public int ScreenChangeFadeMs { get; set; } = 300;
    public int InventoryMaxSlots { get; set; } = 3;
    public int InventoryStartX { get; set; } = 4;
    public int InventoryStartY { get; set; } = 4;
    public bool StartFullscreen { get; set; }
    /// <summary>Sprite source whose tiles are cloud tiles; blank means none.</summary>
    public string? CloudTilesheet { get; set; }
    public bool UseGreenMonitor { get; set; }
    public bool UseScale2x { get; set; }
    public bool UseCrt { get; set; }
    public bool UsePhosphor { get; set; }
    public bool UseVhs { get; set; }
}

/// <summary>Sprite names the collision world treats as solid or as one-way platforms.</summary>
public sealed class TilesetData
{
    public List<string> SolidSpriteNames { get; set; } = new();
    public List<string> OneWaySpriteNames { get; set; } = new();
}
