/*
 * Draws one radial slot as a ring segment from radius 76 to 208, built from 12 quad strips.
 */
using UnityEngine;
using UnityEngine.UI;
using TenthWorld.Core;
using TenthWorld.Spells;

namespace TenthWorld.UI;

internal sealed class SpellRadialWedge : MaskableGraphic
{
    internal int Slot;
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Each wedge is centered at 90 - Slot*45 degrees, running clockwise from up; spanning 43°
        // leaves gaps between wedges.
        const int steps=12; float a0=(90-Slot*45+21.5f)*Mathf.Deg2Rad,span=-43*Mathf.Deg2Rad;
        for(int i=0;i<=steps;i++){float a=a0+span*i/steps;Vector2 u=new(Mathf.Cos(a),Mathf.Sin(a));mesh.AddVert(u*76,color,Vector2.zero);mesh.AddVert(u*208,color,Vector2.zero);if(i>0){int b=i*2;mesh.AddTriangle(b-2,b-1,b);mesh.AddTriangle(b-1,b+1,b);}}
    }
}
