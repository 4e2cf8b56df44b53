/*
 * Keeps a static in-memory map from nos to BrickDraft, shared across the process until ClearStore
 * empties it.
 */
using System.Collections.Generic;
using UnityEngine;
using LEGO.Base.Assets;

namespace LEGO.Base.Storage {
    using Model;

    public static class BrickStore {
        private static Dictionary<string, BrickDraft> _store = new Dictionary<string, BrickDraft>();

        public static void AddBrickDraft(string nos, BrickDraft draft) {
            // The first add wins; adding a duplicate key keeps the existing draft and only logs a
            // warning.
            if (!_store.ContainsKey(nos)) {
                _store[nos] = draft;
            } else {
                LEGOLogger.LogWarning("Attempting to add an already existing nos to the brickstore");
            }
        }

        /// <summary>
        /// Returns false and sets the draft to null when nos is absent.
        /// </summary>
        public static bool GetBrickDraft(string nos, out BrickDraft outDraft) {
            if (_store.ContainsKey(nos)) {
                outDraft = _store[nos];
                return true;
            }
            outDraft = null;
            return false;
        }

        public static void ClearStore() {
            _store.Clear();
        }
    }
}
