/*
 * Loads embedded PNG resources into textures once, at construction: a shared atlas, a banner and
 * four nine-sliced button sprites indexed by ButtonRole. It paints them onto UI rects as RawImages
 * that ignore raycasts. A missing or undecodable asset yields null, and the paint methods then
 * return false or do nothing. Dispose destroys the textures and sprites created here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using HeimKit.Core.Control.Models;

namespace HeimKit.Client;

internal sealed class ControlPanelArtwork : IDisposable
{
    internal enum ButtonRole { Scope, Feature, Close, Apply }

    readonly Texture2D _atlas, _banner;
    /// <summary>
    /// Indexed by the ButtonRole value; the constructor fills the slots in enum order.
    /// </summary>
    readonly Sprite[] _buttons = new Sprite[4];
    internal Sprite Button(ButtonRole role) { return _buttons[(int)role]; }
    /// <summary>
    /// A name's position in this array sets its column in the atlas icon row.
    /// </summary>
    static readonly string[] IconOrder = { "InfiniteTorches", "WeatherGuard", "AFKNightWatch", "AFKRaidWatch", "SharedMap", "DoorKeeper", "ForestRenewal", "SeaSalvage", "TameTravel", "HeimMender", "StationSupply" };
    internal ControlPanelArtwork()
    {
        _atlas = Load("ControlPanel.png"); _banner = Load("MenuBanner.png");
        _buttons[0] = ButtonSprite("MenuScope.png", new Vector4(22, 10, 22, 10));
        _buttons[1] = ButtonSprite("MenuFeature.png", new Vector4(18, 10, 18, 10));
        _buttons[2] = ButtonSprite("MenuClose.png", new Vector4(28, 20, 28, 20));
        _buttons[3] = ButtonSprite("MenuApply.png", new Vector4(24, 20, 24, 20));
    }
    static Texture2D Load(string asset)
    {
        using var stream = typeof(ControlPanelArtwork).Assembly.GetManifestResourceStream("HeimKit.Client." + asset);
        if (stream == null) return null;
        using var memory = new MemoryStream(); stream.CopyTo(memory);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // If decoding fails, the texture is destroyed and null is returned.
        if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) { Object.Destroy(texture); return null; }
        texture.wrapMode = TextureWrapMode.Clamp; return texture;
    }
    static Sprite ButtonSprite(string asset, Vector4 border)
    {
        var texture = Load(asset);
        // Sprites use 200 pixels per unit; border gives left, bottom, right and top slice sizes in
        // pixels for nine-slicing.
        return texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 200, 0, SpriteMeshType.FullRect, border);
    }
    internal bool PaintBanner(RectTransform rect)
    { if (_banner == null) return false; var image = rect.gameObject.AddComponent<RawImage>(); image.texture = _banner; image.raycastTarget = false; return true; }
    internal bool Paint(RectTransform rect, int x, int y, int width, int height)
    {
        if (_atlas == null) return false;
        var image = rect.gameObject.AddComponent<RawImage>(); image.texture = _atlas;
        // Atlas rows count down from the top while UVs start at the bottom, so v is flipped. A
        // half-texel inset keeps neighbouring cells from bleeding in. Example: x=88, y=312, 40x34
        // gives u from 88.5/width, v from 1-345.5/height, with size 39/width by 33/height.
        image.uvRect = new Rect((x + .5f) / _atlas.width, 1 - (y + height - .5f) / _atlas.height, (width - 1f) / _atlas.width, (height - 1f) / _atlas.height);
        image.raycastTarget = false; return true;
    }
    internal void PaintFeatureIcon(RectTransform rect, string name)
    { var index = Array.IndexOf(IconOrder, name); if (index >= 0) Paint(rect, index * 44, 312, 40, 34); }
    public void Dispose()
    {
        // Each button texture is destroyed together with its sprite.
        foreach (var button in _buttons) if (button != null) { Object.Destroy(button.texture); Object.Destroy(button); }
        if (_atlas != null) Object.Destroy(_atlas);
        if (_banner != null) Object.Destroy(_banner);
    }
}
