// Blank placeholder: the engine's shader art is not part of this build. It declares the name the
// Triangle renderer looks up and its passes (0 and 1 double sided, 2 and 3 single sided; the
// second of each pair visible through obstacles).
Shader "XDraw/Triangle"
{
    SubShader
    {
        Pass { }
        Pass { }
        Pass { }
        Pass { }
    }
}
