/*
 * Lays out six HUD slot rectangles in two rows above three icon columns, and reads the name of the
 * keyboard or mouse button bound to an input action. It also cuts sprites from an embedded 8-by-4
 * atlas of 96-pixel tiles and maps abilities, essences and familiar commands to those tiles. The
 * atlas loads lazily on the first request for a tile that is not yet cached, and each tile's
 * sprite is cached once it is built. After a failed load, every request for an uncached tile
 * returns ReaperContent.Icon until Release destroys the sprites and atlas and clears the failure
 * flag.
 */
namespace Sysavan.Gartatia.Integration;

using System;
using System.Collections.Generic;
using Sysavan.Gartatia.Core;
using UnityEngine;

internal static class HudSlotLayout
{
    /// <summary>
    /// A rectangle given by its four edges; Width and Height go negative when edges are swapped,
    /// and Valid requires finite edges with strictly positive width and height.
    /// </summary>
    internal readonly struct Bounds
    {
        internal readonly float Left, Bottom, Right, Top;
        internal Bounds(float left, float bottom, float right, float top) { this.Left = left; this.Bottom = bottom; this.Right = right; this.Top = top; }
        internal float Width => this.Right - this.Left;
        internal float Height => this.Top - this.Bottom;
        internal float CenterX => (this.Left + this.Right) * .5f;
        internal bool Valid => Finite(this.Left) && Finite(this.Bottom) && Finite(this.Right) && Finite(this.Top) && this.Width > 0f && this.Height > 0f;
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
    /// <summary>
    /// Returns six nullable slots indexed column + row * 3, so 0 to 2 form the lower row and 3 to 5
    /// the row above it, each slot sized like the reference and centred on its column. Example:
    /// reference 40 by 20, gap 4, highest column top 110, column centre 50 gives left 30, row 0
    /// bottom 114 and top 134, row 1 bottom 138 and top 158.
    /// </summary>
    internal static Bounds?[] Create(Bounds reference, Bounds?[] columns, float gap)
    {
        if (columns.Length != 3)
        {
            throw new ArgumentException("Three native icon columns are required.", nameof(columns));
        }
        Bounds?[] result = new Bounds?[6];
        // An invalid reference or a negative or non-finite gap yields all six slots null rather
        // than an exception.
        if (!reference.Valid || float.IsNaN(gap) || float.IsInfinity(gap) || gap < 0f)
        {
            return result;
        }
        // One shared top across all valid columns keeps both rows level even when the columns
        // differ in height; invalid columns do not raise it.
        float columnTop = float.NegativeInfinity;
        foreach (Bounds? column in columns)
        {
            if (column.HasValue && column.Value.Valid)
            {
                columnTop = Math.Max(columnTop, column.Value.Top);
            }
        }
        if (float.IsNegativeInfinity(columnTop))
        {
            return result;
        }
        for (int index = 0; index < 3; index++)
        {
            // A missing or invalid column leaves both of its slots null while the other columns
            // are still laid out.
            if (!columns[index].HasValue || !columns[index].Value.Valid)
            {
                continue;
            }
            float left = columns[index].Value.CenterX - reference.Width * .5f;
            for (int row = 0; row < 2; row++)
            {
                float bottom = columnTop + gap + row * (reference.Height + gap);
                result[index + row * 3] = new Bounds(left, bottom, left + reference.Width,
                    bottom + reference.Height);
            }
        }
        return result;
    }
}

internal static class InputNames
{
    /// <summary>
    /// Keyboard bindings are tried first and mouse only when no keyboard map is found; a null user
    /// or any null link in the chain, or an empty element name, returns the fallback.
    /// </summary>
    internal static string Button(RoR2.LocalUser user, int action, string fallback)
    {
        Rewired.Player.ControllerHelper.MapHelper maps = user?.inputPlayer?.controllers?.maps;
        Rewired.ActionElementMap map = maps?.GetFirstButtonMapWithAction(Rewired.ControllerType.Keyboard, action, true) ??
            maps?.GetFirstButtonMapWithAction(Rewired.ControllerType.Mouse, action, true);
        return string.IsNullOrEmpty(map?.elementIdentifierName) ? fallback : map.elementIdentifierName;
    }
}

/// <summary>
/// Atlas tiles 20 to 31, after the twenty AbilityId tiles. The value is the tile index.
/// </summary>
internal enum GartatiaSymbol
{
    Locked = 20, BloodEssence, SinEssence, DoomEssence, Withdraw, Swarm, WormThatWalks, BloodClone,
    ApocalypseBeast, WayOfTheReaper, Interface, PartySystem
}

internal static class GartatiaAbilityIcons
{
    private const string Resource = "Sysavan.Gartatia.AbilityIcons.png";
    private const int Size = 96;
    private const int Columns = 8;
    private const int Rows = 4;
    /// <summary>
    /// Built on the first uncached tile request; failed latches after any load or cut error so
    /// later requests do not retry.
    /// </summary>
    private static Texture2D atlas;
    private static bool failed;
    /// <summary>
    /// Indexed by tile number, so only indexes 0 to 31 are valid for Tile.
    /// </summary>
    private static readonly Sprite[] tiles = new Sprite[Columns * Rows];
    internal static Sprite Ability(AbilityId ability) => Tile((byte)ability);
    internal static Sprite Symbol(GartatiaSymbol symbol) => Tile((int)symbol);
    /// <summary>
    /// A missing ability shows the Locked tile.
    /// </summary>
    internal static Sprite Sheet(AbilityId? ability) => ability.HasValue ? Ability(ability.Value) : Symbol(GartatiaSymbol.Locked);
    /// <summary>
    /// An unowned essence, or an essence other than Blood, Sin or Doom, shows the Locked tile.
    /// </summary>
    internal static Sprite Empty(Essence essence, bool owned) => owned ? essence switch
    {
        Essence.Blood => Symbol(GartatiaSymbol.BloodEssence), Essence.Sin => Symbol(GartatiaSymbol.SinEssence),
        Essence.Doom => Symbol(GartatiaSymbol.DoomEssence),
        _ => Symbol(GartatiaSymbol.Locked)
    } : Symbol(GartatiaSymbol.Locked);
    /// <summary>
    /// Withdraw wins for every familiar; only Colin has tiles of its own for Swarm, Worm That
    /// Walks, Blood Clone and Apocalypse Beast, and any other case shows the familiar's own ability
    /// tile.
    /// </summary>
    internal static Sprite Familiar(AbilityId familiar, FamiliarCommand command)
    {
        if (command == FamiliarCommand.Withdraw)
        {
            return Symbol(GartatiaSymbol.Withdraw);
        }
        if (familiar == AbilityId.Colin)
        {
            switch (command)
            {
                case FamiliarCommand.Swarm: return Symbol(GartatiaSymbol.Swarm);
                case FamiliarCommand.WormThatWalks: return Symbol(GartatiaSymbol.WormThatWalks);
                case FamiliarCommand.BloodClone: return Symbol(GartatiaSymbol.BloodClone);
                case FamiliarCommand.ApocalypseBeast: return Symbol(GartatiaSymbol.ApocalypseBeast);
            }
        }
        return Ability(familiar);
    }
    private static Sprite Tile(int index)
    {
        // A sprite cut before a later failure stays usable, because the cache is checked before
        // the failure flag.
        if (tiles[index])
        {
            return tiles[index];
        }
        if (failed)
        {
            return ReaperContent.Icon;
        }
        try
        {
            if (!atlas)
            {
                atlas = LoadAtlas();
            }
            // Texture coordinates start at the bottom-left, so the row is flipped. Example: index
            // 21 gives column 5 and row 2 from the top, so x is 480 and y is (4 - 1 - 2) * 96 =
            // 96.
            Rect rect = new Rect(index % Columns * Size, (Rows - 1 - index / Columns) * Size, Size, Size);
            // Pixels per unit equal the tile size, so each tile spans one world unit with its
            // pivot at the centre.
            Sprite sprite = Sprite.Create(atlas, rect, new Vector2(.5f, .5f), Size, 0u, SpriteMeshType.FullRect);
            // Indexes below 20 take their name from AbilityId, the rest from GartatiaSymbol.
            sprite.name = index < 20 ? ((AbilityId)index).ToString() : ((GartatiaSymbol)index).ToString();
            tiles[index] = sprite;
            return sprite;
        }
        catch (Exception exception)
        {
            // Any exception, whether from loading the atlas or from Sprite.Create, sets the flag,
            // so uncached tiles fall back to the shared icon from then on.
            failed = true;
            GartatiaPlugin.Warning("Ability symbols could not be loaded: " + exception.Message);
            return ReaperContent.Icon;
        }
    }
    /// <summary>
    /// Reads the embedded PNG, where a missing resource throws. The 2-by-2 texture is only a
    /// placeholder that LoadImage resizes, and the image must decode to exactly 768 by 384 pixels.
    /// On any failure the texture is destroyed before the exception is rethrown to Tile.
    /// </summary>
    private static Texture2D LoadAtlas()
    {
        using System.IO.Stream stream = typeof(GartatiaAbilityIcons).Assembly.GetManifestResourceStream(Resource) ??
            throw new System.IO.InvalidDataException("Missing " + Resource);
        using var memory = new System.IO.MemoryStream();
        stream.CopyTo(memory);
        var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = "Gartatia ability symbols", filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        try
        {
            if (!ImageConversion.LoadImage(loaded, memory.ToArray(), true) || loaded.width != Columns * Size || loaded.height != Rows * Size)
            {
                throw new System.IO.InvalidDataException("Incorrect ability symbol atlas dimensions");
            }
            return loaded;
        }
        catch
        {
            UnityEngine.Object.Destroy(loaded);
            throw;
        }
    }
    /// <summary>
    /// Destroys every cached sprite before the atlas they reference, then clears the failure flag
    /// so the next request tries to load again.
    /// </summary>
    internal static void Release()
    {
        for (int index = 0; index < tiles.Length; index++)
        {
            if (tiles[index])
            {
                UnityEngine.Object.Destroy(tiles[index]);
            }
            tiles[index] = null;
        }
        if (atlas)
        {
            UnityEngine.Object.Destroy(atlas);
        }
        atlas = null;
        failed = false;
    }
}
