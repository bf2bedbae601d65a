/*
 * Declares Color helpers: five fixed colors and Transparent, building a color from float RGBA or
 * an HTML string, converting back to a string, and reading each channel.
 */
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IColorUtil
    {
        Color Black();
        Color White();
        Color Red();
        Color Green();
        Color Blue();
        Color Transparent();
        Color FromRGBA(float r, float g, float b, float a);
        Color FromHTMLString(string colorCode);
        string ToHTMLString(Color color);
        float R(Color color);
        float G(Color color);
        float B(Color color);
        float A(Color color);
    }
}
