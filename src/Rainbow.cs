/*
 * Wraps each character of a string in a Unity rich-text color tag, spreading a seven-band rainbow
 * across the string and rotating it by an offset.
 */
using System.Linq;
using System.Text;
using UnityEngine;

namespace Wraith
{
    public static class Rainbow
    {
        public static string RainbowText(string text, int offset)
        {
            var builder = new System.Text.StringBuilder();
            
            for (int i = 0; i < text.Length; i++)
            {
                // Maps each character to a fraction in [0,1). For example, with length 7, offset 2
                // and i=6, the result is (8%7)/7 = 1/7, which starts the orange-to-yellow band.
                float position = (float)((i + offset) % text.Length) / text.Length;
                Color color;
                // Each band covers one seventh of the range. Subtracting the band start and
                // multiplying by 7 gives a 0–1 lerp factor. The last band returns to red, so the
                // cycle wraps without a jump.
                if (position < 1f/7f)
                {
                    color = Color.Lerp(Color.red, new Color(1, 0.5f, 0), position * 7);
                }
                else if (position < 2f/7f)
                {
                    color = Color.Lerp(new Color(1, 0.5f, 0), Color.yellow, (position - 1f/7f) * 7);
                }
                else if (position < 3f/7f)
                {
                    color = Color.Lerp(Color.yellow, new Color(0.5f, 1, 0), (position - 2f/7f) * 7);
                }
                else if (position < 4f/7f)
                {
                    color = Color.Lerp(new Color(0.5f, 1, 0), Color.green, (position - 3f/7f) * 7);
                }
                else if (position < 5f/7f)
                {
                    color = Color.Lerp(Color.green, Color.cyan, (position - 4f/7f) * 7);
                }
                else if (position < 6f/7f)
                {
                    color = Color.Lerp(Color.cyan, new Color(0, 0.75f, 1), (position - 5f/7f) * 7);
                }
                else
                {
                    color = Color.Lerp(new Color(0, 0.75f, 1), Color.red, (position - 6f/7f) * 7);
                }
                
                // The RGB form drops alpha, giving the six hex digits the tag expects.
                string hex = ColorUtility.ToHtmlStringRGB(color);
                builder.Append($"<color=#{hex}>{text[i]}</color>");
            }
            
            return builder.ToString();
        }
    }
    
}
