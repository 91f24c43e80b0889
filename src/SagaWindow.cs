using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnlockTree
{
    public static class SagaWindow
    {
        static GameObject _root;
        public static bool IsOpen => _root && _root.activeSelf;
        /// <summary>
        /// Lets a toggle handler ignore the same frame in which the ✕ closed the window.
        /// </summary>
        static int _closedFrame = -1;                 /* a ✕ click is a close, not a reopen */
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        public static void Open()
        {
            // Guard keeps BlockInput(true) from being applied twice without a matching release.
            if (IsOpen) return;
            /* created on demand */
            if (!_root) _root = Ui.Create();
            _root.SetActive(true);
            // Paired with BlockInput(false) in Close.
            GUIManager.BlockInput(true);
            Ui.Refresh();
        }

        public static void Destroy()
        {
            // Releases the BlockInput(true) of a window destroyed while open.
            if (IsOpen) GUIManager.BlockInput(false);
            if (_root) UnityEngine.Object.Destroy(_root);
            // Cleared so the next Open builds a fresh window.
            _root = null;
        }

        public static void Close()
        {
            if (!IsOpen) return;
            /* the filter is per-use — left open, every later open confines the tree to that text */
            Ui.ClearSearch();
            _root.SetActive(false);
            _closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }
    }
}
