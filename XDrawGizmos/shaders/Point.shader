// Blank placeholder: the engine's shader art is not part of this build. It declares the name the
// Point renderer looks up and its passes (0 depth tested, 1 visible through obstacles).
Shader "XDraw/Point"
{
    SubShader
    {
        Pass { }
        Pass { }
    }
}
