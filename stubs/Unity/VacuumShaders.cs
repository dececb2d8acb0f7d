// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace VacuumShaders.TextureAdjustments
{
    public abstract class AdjustmentBase { }
    public class Adjust_Resize : AdjustmentBase
    {
        public enum RESIZE_TYPE { percent }
        public RESIZE_TYPE resizeType;
        public float percent;
        public Adjust_Resize(bool enabled) { }
    }
    public static class TextureAdjustments
    {
        public static void RenderAll(UnityEngine.Texture sourceTexture, ref UnityEngine.Texture2D dstTexture, AdjustmentBase[] adjustments) { }
    }
}
