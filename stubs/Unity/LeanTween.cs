// Stand-in for LeanTween (Dented Pixel asset): a tween jumps to its end value at once; its completion runs on the next frame
using System;
using UnityEngine;
public class LeanTween
{
    public static LTDescr size(RectTransform rectTrans, Vector2 to, float time)
    {
        rectTrans.sizeDelta = to;
        return new LTDescr();
    }
    public static LTDescr scale(RectTransform rectTrans, Vector3 to, float time)
    {
        rectTrans.localScale = to;
        return new LTDescr();
    }
}

public class LTDescr
{
    public LTDescr setOnComplete(Action onComplete)
    {
        Player.Post(onComplete);
        return this;
    }
}
