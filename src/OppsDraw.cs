/*
 * Draws solid-colour rectangles for the ledger. It tints a cached white texture through GUI.color
 * and puts the previous colour back afterwards. The white texture is Unity's built-in one when it
 * is usable, and otherwise a 1×1 texture made by Solid. A failed draw clears the cache so that
 * White fetches it again on the next colour fill.
 */
using System;
using UnityEngine;

namespace Schedule1Opps
{
    /// <summary>
    /// IMGUI fill for the ledger. Solid colours are drawn by tinting a white texture
    /// with <see cref="GUI.color"/>. If a draw throws, the cached texture is dropped
    /// and rebuilt on the next fill.
    /// </summary>
    internal static partial class OppsDraw
    {
        /// <summary>
        /// Cleared by a failed draw and refilled lazily by White.
        /// </summary>
        static Texture2D _white;

        internal static void Fill(Rect rect, Texture2D texture)
        {
            if (!IsAlive(texture))
            {
                return;
            }
            try
            {
                GUI.DrawTextureWithTexCoords(rect, texture, new Rect(0f, 0f, 1f, 1f));
            }
            catch (Exception)
            {
                // Only the cached white texture is dropped; a texture the caller passed in is left
                // to the caller.
                _white = null;
            }
        }

        /// <summary>Fills with the given colour and restores <see cref="GUI.color"/> afterwards.</summary>
        internal static void Fill(Rect rect, Color color)
        {
            Texture2D white = White();
            if (white == null)
            {
                return;
            }
            // The finally block restores the caller's GUI.color even if drawing fails, so later
            // IMGUI controls are not tinted.
            Color previous = GUI.color;
            GUI.color = color;
            try
            {
                Fill(rect, white);
            }
            finally
            {
                GUI.color = previous;
            }
        }

        /// <summary>A single solid pixel, still usable after a scene change.</summary>
        internal static Texture2D Solid(Color color)
        {
            try
            {
                // One pixel with no mipmaps. Apply uploads the pixel, and HideAndDontSave keeps
                // the texture alive across scene loads. It is never destroyed here, so the caller
                // owns it.
                var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, color);
                texture.Apply();
                texture.hideFlags = HideFlags.HideAndDontSave;
                return texture;
            }
            catch (Exception e)
            {
                OppsMod.DebugLog("solid draw texture failed: " + e.Message);
                return null;
            }
        }

        static Texture2D White()
        {
            if (IsAlive(_white))
            {
                return _white;
            }
            try
            {
                // Unity's shared white texture is preferred; Solid is used only when this throws
                // or IsAlive rejects the result.
                _white = Texture2D.whiteTexture;
            }
            catch
            {
                _white = null;
            }
            if (!IsAlive(_white))
            {
                _white = Solid(Color.white);
            }
            return _white;
        }
    }
}
