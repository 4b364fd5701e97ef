/*
 * Internal shader kinds. Only Default is set explicitly, at 0, and the rest count up in order, so
 * ClashTransparent is 18.
 */
namespace ralveto
{
    internal enum ShaderType
    {
        Default = 0,
        Diffuse,
        Specular,
        TransparecySpecular,
        TransparecySpecularWithReflection,
        BumpedSpecular,
        AmbientedSpecular,
        AmbientedBumpedSpecular,
        FullLightmappedSpecular,
        FullLightmappedBumpedSpecular,
        AlphaTest,
        Skybox,
        Water,
        Backlighter,
        SelfIluminated,
        Billboard,
        Billboard16,
        ClashOpaque,
        ClashTransparent
    };
}
