/*
 * Forwards keys, typed characters and wheel motion to the bound PotentialBrowser, dropping them
 * while nothing is bound; keys and wheel still return true then, while mouse buttons always return
 * false.
 */
namespace InFalsusMod.Potential;

using System;
using ifapp.Game.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime.Attributes;

public sealed class PotentialInputReceiver(IntPtr pointer) : InputReceiver(pointer) {
    private PotentialBrowser? browser;

    [HideFromIl2Cpp]
    internal void Bind(PotentialBrowser session) => browser = session;
    [HideFromIl2Cpp]
    internal void Unbind() => browser = null;
    public override bool ReceiveTextEvents => true;
    public override bool _OvA(Key key, double time, ref CurrentKeyboardModifiersState modifiers) {
        // Shift is read from Keyboard.current, so with no keyboard present it counts as not
        // pressed.
        browser?.Key(key, modifiers.IsCtrlPressed, Keyboard.current?.shiftKey.isPressed == true);
        return true;
    }
    public override bool _uwA(InputReceiverMouseButton button, Vector2 screenPosition, Vector2 normalizedPosition, double time, ref Ray ray) => false;
    public override void OnText(char character) => browser?.Text(character);

    public override bool _pvA(Vector2 delta, ref CurrentKeyboardModifiersState modifiers) {
        browser?.Wheel(delta);
        return true;
    }
}
