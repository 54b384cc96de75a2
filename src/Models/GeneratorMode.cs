/*
 * Binds one generator mode identifier to four caller-supplied actions for mouse click, delete key,
 * cursor update and drawing, so callers can route input and rendering through a single object.
 */
using System;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models {
    internal class GeneratorMode {
        private readonly Action onMouseClick;
        private readonly Action onKeyDelete;
        private readonly Action onUpdateCursor;
        private readonly Action onDraw;

        /// <summary>
        /// Any of the actions may be null; the matching method then does nothing instead of
        /// throwing.
        /// </summary>
        internal GeneratorMode(GeneratorModeIdentifier currentMode, Action onMouseClick, Action onKeyDelete, Action onUpdateCursor, Action onDraw) {
            this.onMouseClick = onMouseClick;
            this.onKeyDelete = onKeyDelete;
            this.onUpdateCursor = onUpdateCursor;
            this.onDraw = onDraw;
            this.ModeIdentifier = currentMode;
        }

        /// <summary>
        /// Set once from currentMode and never changed afterwards.
        /// </summary>
        public GeneratorModeIdentifier ModeIdentifier { get; }

        public void MouseClick() {
            this.onMouseClick?.Invoke();
        }

        public void Delete() {
            this.onKeyDelete?.Invoke();
        }

        public void UpdateCursor() {
            this.onUpdateCursor?.Invoke();
        }

        public void Draw() {
            this.onDraw?.Invoke();
        }
    }
}
