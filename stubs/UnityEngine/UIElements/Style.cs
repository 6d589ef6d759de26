// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; }
        public LengthUnit unit { get; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    public struct StyleLength
    {
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public Length value { get; }
        public StyleKeyword keyword { get; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    /// <summary>
    /// Unity's StyleFloat, StyleColor and StyleEnum can also carry a keyword such as
    /// StyleKeyword.Null or Initial, but these stubs only take a value. Their keyword is always
    /// Undefined, even on a default instance whose value is zero.
    /// </summary>
    public struct StyleFloat
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public float value { get; }
        public StyleKeyword keyword { get; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public Color value { get; }
        public StyleKeyword keyword { get; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public T value { get; }
        public StyleKeyword keyword { get; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct Background { public Texture2D texture { get; set; } }

    public struct StyleBackground
    {
        public StyleBackground(Texture2D v) { texture = v; }
        internal Texture2D texture { get; }
        public Background value => new Background { texture = texture };
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public Length x { get; }
        public Length y { get; }
    }
    public struct Rotate { public Rotate(float degrees) { this.degrees = degrees; } internal float degrees { get; } }
    public struct Scale { public Scale(Vector3 scale) { value = scale; } public Vector3 value { get; } }
    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; }
        public Length x { get; }
        public Length y { get; }
    }

    public struct StyleTranslate { public Translate value; public static implicit operator StyleTranslate(Translate v) => new StyleTranslate { value = v }; }
    public struct StyleRotate { public Rotate value; public static implicit operator StyleRotate(Rotate v) => new StyleRotate { value = v }; }
    public struct StyleScale { public Scale value; public static implicit operator StyleScale(Scale v) => new StyleScale { value = v }; }
    public struct StyleTransformOrigin { public TransformOrigin value; public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin { value = v }; }

    public struct FontDefinition
    {
        public Font font { get; private set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }
    public struct StyleFontDefinition { public StyleFontDefinition(FontDefinition v) { value = v; } public FontDefinition value { get; } }

    /// <summary>
    /// Unity's IStyle has many more properties than this stub, which keeps only the ones listed
    /// here.
    /// </summary>
    public interface IStyle
    {
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength top { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength flexBasis { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleTranslate translate { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
    }

    /// <summary>
    /// Unset lengths start as StyleKeyword.Null, which the layout code reads as absent. Unset
    /// floats, enums and colors keep the Undefined keyword with a zero value, so an unset position
    /// reads as Relative and an unset display as Flex. Unity's inline style reports every property
    /// not set inline with the Null keyword.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
    }

    /// <summary>
    /// Unity's IResolvedStyle exposes many more resolved values, while this stub has only the
    /// position, size and display.
    /// </summary>
    public interface IResolvedStyle
    {
        float left { get; }
        float top { get; }
        float width { get; }
        float height { get; }
        DisplayStyle display { get; }
    }
}
