// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
public class LeanTween
{
    public static LTDescr size(UnityEngine.RectTransform rectTrans, UnityEngine.Vector2 to, float time) { throw null; }
    public static LTDescr scale(UnityEngine.RectTransform rectTrans, UnityEngine.Vector3 to, float time) { throw null; }
}
public class LTDescr
{
    public LTDescr setOnComplete(System.Action onComplete) { throw null; }
}
