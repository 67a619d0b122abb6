/*
 * PlayMaker action in the BLEActions category; entering its state runs no code.
 */
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class LEDon : FsmStateAction
    {
        public override void OnEnter()
        {
        }
    }
}
