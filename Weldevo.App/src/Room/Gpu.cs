/*
 * Gpu.Shaders decides whether the shader path can run: the render tier, read from the high word of
 * RenderCapability.Tier, must be at least 2, pixel shader 3.0 must be supported, and the process
 * must not be limited to software rendering. Gpu.Load builds a frozen PixelShader from a compiled
 * .ps resource. Each of the three effects loads its shader once into a static field that all its
 * instances share. Each effect binds its input brush to sampler register 0 and maps its other
 * dependency properties to pixel shader constant registers through PixelShaderConstantCallback.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace Weldevo.App.Room;

/// <summary>
/// Shared shader plumbing for the renderer's live effects: one capability
/// check and one compiled-effect loader.
/// </summary>
internal static class Gpu
{
    /// <summary>
    /// Whether the shader path is used: render tier 2, pixel shaders
    /// version 3.0, and hardware rendering not switched off.
    /// </summary>
    public static bool Shaders =>
        RenderCapability.Tier >> 16 >= 2
        && RenderCapability.IsPixelShaderVersionSupported(3, 0)
        && RenderOptions.ProcessRenderMode != RenderMode.SoftwareOnly;

    /// <summary>
    /// The name is placed into a pack URI inside the Weldevo assembly, so "Ripple" resolves to
    /// Room/Shaders/Ripple.ps. Freezing lets one instance be shared across every effect and thread.
    /// </summary>
    public static PixelShader Load(string name)
    {
        var shader = new PixelShader
        {
            UriSource = new Uri($"pack://application:,,,/Weldevo;component/Room/Shaders/{name}.ps"),
        };
        shader.Freeze();
        return shader;
    }
}

/// <summary>
/// Rim light: light-facing edge pixels of a sprite layer gain a glow.
/// </summary>
internal sealed class RimLightEffect : ShaderEffect
{
    /// <summary>
    /// Static initialisation runs once per effect type, so every RimLightEffect reuses this frozen
    /// shader.
    /// </summary>
    private static readonly PixelShader Shader = Gpu.Load("RimLight");

    public RimLightEffect()
    {
        PixelShader = Shader;
        // The constant callbacks fire only when a value changes, so these calls push the default
        // values into the shader registers. Without them the shader would start with unset
        // constants.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(ToLightProperty);
        UpdateShaderValue(RimProperty);
    }

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty(nameof(Input), typeof(RimLightEffect), 0);

    /// <summary>The sprite layer being lit.</summary>
    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// ToLight goes to register c0. The default (-0.02, -0.02) points up and to the left, because
    /// texture space grows downward from the top left.
    /// </summary>
    public static readonly DependencyProperty ToLightProperty =
        DependencyProperty.Register(nameof(ToLight), typeof(Point), typeof(RimLightEffect),
            new UIPropertyMetadata(new Point(-0.02, -0.02),
                PixelShaderConstantCallback(0)));

    /// <summary>Texture-space direction toward the light.</summary>
    public Point ToLight
    {
        get => (Point)GetValue(ToLightProperty);
        set => SetValue(ToLightProperty, value);
    }

    /// <summary>
    /// Rim goes to register c1. Its default has alpha 0xB4, which is 180/255, about 0.71, with a
    /// pale blue-white colour.
    /// </summary>
    public static readonly DependencyProperty RimProperty =
        DependencyProperty.Register(nameof(Rim), typeof(Color), typeof(RimLightEffect),
            new UIPropertyMetadata(Color.FromArgb(0xB4, 0xC8, 0xD2, 0xFF),
                PixelShaderConstantCallback(1)));

    public Color Rim
    {
        get => (Color)GetValue(RimProperty);
        set => SetValue(RimProperty, value);
    }
}

/// <summary>
/// Water ripple: expanding rings around up to two centres at once.
/// </summary>
internal sealed class RippleEffect : ShaderEffect
{
    private static readonly PixelShader Shader = Gpu.Load("Ripple");

    public RippleEffect()
    {
        PixelShader = Shader;
        UpdateShaderValue(InputProperty);
        // The constant registers run in this order: c0 CenterA, c1 ProgressA, c2 CenterB, c3
        // ProgressB, c4 Aspect, c5 Strength.
        UpdateShaderValue(CenterAProperty);
        UpdateShaderValue(ProgressAProperty);
        UpdateShaderValue(CenterBProperty);
        UpdateShaderValue(ProgressBProperty);
        UpdateShaderValue(AspectProperty);
        UpdateShaderValue(StrengthProperty);
    }

    /// <summary>
    /// Registers a double constant owned by RippleEffect. Registering the same name twice on this
    /// type throws.
    /// </summary>
    private static DependencyProperty Constant(string name, double value, int register) =>
        DependencyProperty.Register(name, typeof(double), typeof(RippleEffect),
            new UIPropertyMetadata(value, PixelShaderConstantCallback(register)));

    /// <summary>
    /// Point constants default to (0.5, 0.5), which is the middle of the texture.
    /// </summary>
    private static DependencyProperty PointConstant(string name, int register) =>
        DependencyProperty.Register(name, typeof(Point), typeof(RippleEffect),
            new UIPropertyMetadata(new Point(0.5, 0.5), PixelShaderConstantCallback(register)));

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty(nameof(Input), typeof(RippleEffect), 0);

    /// <summary>The layer being sampled.</summary>
    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public static readonly DependencyProperty CenterAProperty = PointConstant(nameof(CenterA), 0);

    /// <summary>The first centre in texture space, measured from the top left.</summary>
    public Point CenterA
    {
        get => (Point)GetValue(CenterAProperty);
        set => SetValue(CenterAProperty, value);
    }

    /// <summary>
    /// ProgressA and ProgressB both default to 1.
    /// </summary>
    public static readonly DependencyProperty ProgressAProperty = Constant(nameof(ProgressA), 1, 1);

    public double ProgressA
    {
        get => (double)GetValue(ProgressAProperty);
        set => SetValue(ProgressAProperty, value);
    }

    public static readonly DependencyProperty CenterBProperty = PointConstant(nameof(CenterB), 2);

    /// <summary>The second centre in texture space, measured from the top left.</summary>
    public Point CenterB
    {
        get => (Point)GetValue(CenterBProperty);
        set => SetValue(CenterBProperty, value);
    }

    public static readonly DependencyProperty ProgressBProperty = Constant(nameof(ProgressB), 1, 3);

    public double ProgressB
    {
        get => (double)GetValue(ProgressBProperty);
        set => SetValue(ProgressBProperty, value);
    }

    /// <summary>
    /// For example, an 800×400 input gives an Aspect of 2.
    /// </summary>
    public static readonly DependencyProperty AspectProperty = Constant(nameof(Aspect), 1, 4);

    /// <summary>The input's aspect ratio (width / height).</summary>
    public double Aspect
    {
        get => (double)GetValue(AspectProperty);
        set => SetValue(AspectProperty, value);
    }

    /// <summary>
    /// Strength is a UV offset. On a 400-pixel-wide input, 0.009 is about 3.6 pixels.
    /// </summary>
    public static readonly DependencyProperty StrengthProperty =
        Constant(nameof(Strength), 0.009, 5);

    /// <summary>Peak UV offset.</summary>
    public double Strength
    {
        get => (double)GetValue(StrengthProperty);
        set => SetValue(StrengthProperty, value);
    }
}

/// <summary>
/// Night sky: stars, aurora and the moon drawn over the background.
/// </summary>
internal sealed class NightSkyEffect : ShaderEffect
{
    private static readonly PixelShader Shader = Gpu.Load("NightSky");

    /// <summary>
    /// The constant registers here run c0 Time, c1 Size, c2 Moon, c3 Reveal, c4 Aurora.
    /// </summary>
    public NightSkyEffect()
    {
        PixelShader = Shader;
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(TimeProperty);
        UpdateShaderValue(SizeProperty);
        UpdateShaderValue(MoonProperty);
        UpdateShaderValue(RevealProperty);
        UpdateShaderValue(AuroraProperty);
    }

    /// <summary>
    /// This repeats RippleEffect's helper because the owner type passed to Register must be
    /// NightSkyEffect.
    /// </summary>
    private static DependencyProperty Constant(string name, double value, int register) =>
        DependencyProperty.Register(name, typeof(double), typeof(NightSkyEffect),
            new UIPropertyMetadata(value, PixelShaderConstantCallback(register)));

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty(nameof(Input), typeof(NightSkyEffect), 0);

    /// <summary>The background image being drawn over.</summary>
    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// The shader only sees a new time when Time is set again, so the animation advances only as
    /// fast as callers update it.
    /// </summary>
    public static readonly DependencyProperty TimeProperty = Constant(nameof(Time), 0, 0);

    /// <summary>Animation time in seconds.</summary>
    public double Time
    {
        get => (double)GetValue(TimeProperty);
        set => SetValue(TimeProperty, value);
    }

    /// <summary>
    /// Size is carried as a Point so it fills one float2 register, with x as width and y as height.
    /// The default is 400×600.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(Point),
            typeof(NightSkyEffect),
            new UIPropertyMetadata(new Point(400, 600),
                PixelShaderConstantCallback(1)));

    /// <summary>Backdrop size in pixels.</summary>
    public Point Size
    {
        get => (Point)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// A Point3D packs three values into one register: x 0.78 and y 0.12 for the position, and z
    /// 0.05 for the size.
    /// </summary>
    public static readonly DependencyProperty MoonProperty =
        DependencyProperty.Register(nameof(Moon), typeof(Point3D),
            typeof(NightSkyEffect),
            new UIPropertyMetadata(new Point3D(0.78, 0.12, 0.05),
                PixelShaderConstantCallback(2)));

    /// <summary>The moon's position and size in normalised coordinates.</summary>
    public Point3D Moon
    {
        get => (Point3D)GetValue(MoonProperty);
        set => SetValue(MoonProperty, value);
    }

    /// <summary>
    /// The default of 1 shows the night content fully. A value of 0.5 would show it at half
    /// strength while blending toward day.
    /// </summary>
    public static readonly DependencyProperty RevealProperty =
        Constant(nameof(Reveal), 1, 3);

    /// <summary>Opacity of the night content: 1 night, 0 day.</summary>
    public double Reveal
    {
        get => (double)GetValue(RevealProperty);
        set => SetValue(RevealProperty, value);
    }

    /// <summary>
    /// Aurora defaults to 1 and goes to register c4.
    /// </summary>
    public static readonly DependencyProperty AuroraProperty =
        Constant(nameof(Aurora), 1, 4);

    /// <summary>The aurora's intensity.</summary>
    public double Aurora
    {
        get => (double)GetValue(AuroraProperty);
        set => SetValue(AuroraProperty, value);
    }
}
