/*
 * Loads the panel's embedded PNG images once and paints them onto Unity UI elements: a texture
 * atlas cut into regions, a banner, and four nine-slice button sprites picked by ButtonRole. Any
 * image that is missing or fails to decode stays null, and the painting methods then return false
 * or do nothing so callers can draw without it. Dispose destroys every texture and sprite created
 * here.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UI = UnityEngine.UI;

namespace HeimKit.Client;

internal sealed class ControlPanelArtwork : IDisposable
{
    /// <summary>
    /// Values index _buttons, so the order and count must match that four-slot array.
    /// </summary>
    internal enum ButtonRole { Scope, Feature, Close, Apply }

    /// <summary>
    /// An icon's position in this list picks its column in the atlas row that PaintFeatureIcon
    /// reads.
    /// </summary>
    private static readonly string[] IconOrder =
    {
        "InfiniteTorches", "WeatherGuard", "AFKNightWatch", "AFKRaidWatch",
        "SharedMap", "DoorKeeper", "ForestRenewal", "SeaSalvage", "TameTravel",
        "HeimMender", "StationSupply", "HeimDefender"
    };

    private readonly Texture2D _atlas;
    private readonly Texture2D _banner;
    private readonly Sprite[] _buttons = new Sprite[4];

    internal ControlPanelArtwork()
    {
        _atlas = Load("ControlPanel.png");
        _banner = Load("MenuBanner.png");
        _buttons[(int)ButtonRole.Scope] = ButtonSprite("MenuScope.png",
            new Vector4(22, 10, 22, 10));
        _buttons[(int)ButtonRole.Feature] = ButtonSprite("MenuFeature.png",
            new Vector4(18, 10, 18, 10));
        _buttons[(int)ButtonRole.Close] = ButtonSprite("MenuClose.png",
            new Vector4(28, 20, 28, 20));
        _buttons[(int)ButtonRole.Apply] = ButtonSprite("MenuApply.png",
            new Vector4(24, 20, 24, 20));
    }

    /// <summary>
    /// Reads the resource named HeimKit.Client. followed by the asset name. The 2x2 texture is only
    /// a placeholder that LoadImage resizes, and marking it non-readable drops the CPU copy. A
    /// decode failure destroys the texture and returns null.
    /// </summary>
    private static Texture2D Load(string asset)
    {
        using var stream = typeof(ControlPanelArtwork).Assembly
            .GetManifestResourceStream("HeimKit.Client." + asset);
        if (stream == null)
            return null;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, bytes.ToArray(), markNonReadable: true))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    /// <summary>
    /// Builds a nine-slice sprite over the whole image with a centred pivot and 200 pixels per
    /// unit. The border is given as left, bottom, right, top.
    /// </summary>
    private static Sprite ButtonSprite(string asset, Vector4 border)
    {
        var texture = Load(asset);
        return texture == null ? null : Sprite.Create(texture,
            new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f),
            200, 0, SpriteMeshType.FullRect, border);
    }

    internal Sprite Button(ButtonRole role) => _buttons[(int)role];

    internal bool PaintBanner(RectTransform rect)
    {
        if (_banner == null)
            return false;
        var image = rect.gameObject.AddComponent<UI.RawImage>();
        image.texture = _banner;
        image.raycastTarget = false;
        return true;
    }

    /// <summary>
    /// Cuts a region given in pixels from the atlas's top-left corner. Unity UVs start at the
    /// bottom-left, so the top is flipped, and the region is inset by half a pixel on each side.
    /// Example: x 88 and width 40 give u starting at 88.5/W and spanning 39/W, where W is the atlas
    /// width.
    /// </summary>
    internal bool Paint(RectTransform rect, int x, int y, int width, int height)
    {
        if (_atlas == null)
            return false;
        var image = rect.gameObject.AddComponent<UI.RawImage>();
        image.texture = _atlas;
        image.uvRect = new Rect(
            (x + .5f) / _atlas.width,
            1f - (y + height - .5f) / _atlas.height,
            (width - 1f) / _atlas.width,
            (height - 1f) / _atlas.height);
        image.raycastTarget = false;
        return true;
    }

    /// <summary>
    /// Diagnostics and General share one fixed icon, and TameControls reuses TameTravel's. Other
    /// names take 44-pixel columns in IconOrder, so HeimDefender at index 11 starts at x 484.
    /// Unknown names paint nothing.
    /// </summary>
    internal void PaintFeatureIcon(RectTransform rect, string name)
    {
        if (name == "Server Diagnostics" || name == "General")
        {
            Paint(rect, 544, 312, 40, 34);
            return;
        }
        int index = Array.IndexOf(IconOrder,
            name == "TameControls" ? "TameTravel" : name);
        if (index >= 0)
            Paint(rect, index * 44, 312, 40, 34);
    }

    /// <summary>
    /// Each button sprite has its own texture from Load, so both the texture and the sprite are
    /// destroyed.
    /// </summary>
    public void Dispose()
    {
        foreach (var button in _buttons)
        {
            if (button == null)
                continue;
            UnityEngine.Object.Destroy(button.texture);
            UnityEngine.Object.Destroy(button);
        }
        if (_atlas != null)
            UnityEngine.Object.Destroy(_atlas);
        if (_banner != null)
            UnityEngine.Object.Destroy(_banner);
    }
}
