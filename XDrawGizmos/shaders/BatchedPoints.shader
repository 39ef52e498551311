// Blank placeholder: the engine's shader art is not part of this build. It declares the name the
// BatchedPoints renderer looks up and its passes (0 depth tested, 1 visible through obstacles).
Shader "XDraw/BatchedPoints"
{
    SubShader
    {
        Pass { }
        Pass { }
    }
}
