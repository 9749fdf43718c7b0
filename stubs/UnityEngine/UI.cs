/*
 * Stand-in for Unity's UI module: the graphics the overlay is made of, with the colour and
 * texture the engine would draw them in.
 */
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }

    public sealed class Image : Graphic { }

    public sealed class RawImage : Graphic
    {
        public Texture texture;
    }
}
