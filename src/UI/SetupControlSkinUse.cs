/*
 * Runs a skin callback once, after the object is active: Configure stores the owner and callback,
 * OnEnable retains a skin from the owner, applies it and clears the callback, and OnDestroy
 * releases only a skin that was retained.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI;

sealed class SetupControlSkinUse : MonoBehaviour
{
    DspSkin _skin;
    Action<DspSkin> _apply;

    internal SetupControls Owner { get; private set; }
    internal Image Rim { get; private set; }

    internal void Configure(SetupControls owner, Image rim, Action<DspSkin> apply)
    {
        Owner = owner;
        Rim = rim;
        _apply = apply;
        if (isActiveAndEnabled) OnEnable();
    }

    void OnEnable()
    {
        if (_apply is null) return;
        _skin ??= Owner.RetainSkin();
        // A null skin leaves the callback in place, so the next OnEnable tries again.
        if (_skin is null) return;
        _apply(_skin);
        _apply = null;
    }

    void OnDestroy()
    {
        if (_skin is not null) Owner.ReleaseSkin();
    }
}
