// Stand-in for the host's undo framework (NorleZo.ApplicationFramework.Undo); not the real
// library, a small working undo service with the members this module uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace NorleZo.ApplicationFramework.Undo
{
    /// <summary>
    /// One step that can be done again and undone.
    /// </summary>
    public interface IUndoableAction
    {
        string Name { get; }

        void Do();

        void Undo();
    }

    /// <summary>
    /// The undo history of one document and its dirty state.
    /// </summary>
    public interface IUndoService
    {
        /// <summary>Records an action that has already been applied; it is not run.</summary>
        void AddAction(IUndoableAction action);

        bool IsDirty { get; }

        IObservable<bool> DirtyStateChanged { get; }

        void SetDirty();

        /// <summary>Marks the current state as saved.</summary>
        void Reset();

        /// <summary>Drops the undo and redo history; the dirty state stays.</summary>
        void Clear();

        /// <summary>Name of the step Undo would undo, or an empty string.</summary>
        string NextUndoAction { get; }

        /// <summary>Name of the step Redo would redo, or an empty string.</summary>
        string NextRedoAction { get; }

        event EventHandler Undoing;

        event EventHandler Redoing;

        bool CanUndo { get; }

        bool CanRedo { get; }

        void Undo();

        void Redo();
    }

    /// <summary>
    /// Undo service with an undo and a redo stack. Undoing and Redoing are raised before the step
    /// runs, while NextUndoAction and NextRedoAction still name it.
    /// </summary>
    public class UndoService : IUndoService
    {
        private readonly Stack<IUndoableAction> undoStack = new Stack<IUndoableAction>();
        private readonly Stack<IUndoableAction> redoStack = new Stack<IUndoableAction>();
        private readonly Subject<bool> dirtyStateChanged = new Subject<bool>();
        private bool isDirty;

        public event EventHandler Undoing;

        public event EventHandler Redoing;

        public bool IsDirty => isDirty;

        public IObservable<bool> DirtyStateChanged => dirtyStateChanged.AsObservable();

        public string NextUndoAction => undoStack.Count > 0 ? undoStack.Peek().Name ?? string.Empty : string.Empty;

        public string NextRedoAction => redoStack.Count > 0 ? redoStack.Peek().Name ?? string.Empty : string.Empty;

        public bool CanUndo => undoStack.Count > 0;

        public bool CanRedo => redoStack.Count > 0;

        public void AddAction(IUndoableAction action)
        {
            undoStack.Push(action);
            redoStack.Clear();
            setDirty(true);
        }

        public void Undo()
        {
            if (!CanUndo)
            {
                return;
            }

            Undoing?.Invoke(this, EventArgs.Empty);
            IUndoableAction action = undoStack.Pop();
            action.Undo();
            redoStack.Push(action);
            setDirty(true);
        }

        public void Redo()
        {
            if (!CanRedo)
            {
                return;
            }

            Redoing?.Invoke(this, EventArgs.Empty);
            IUndoableAction action = redoStack.Pop();
            action.Do();
            undoStack.Push(action);
            setDirty(true);
        }

        public void SetDirty() => setDirty(true);

        public void Reset() => setDirty(false);

        public void Clear()
        {
            undoStack.Clear();
            redoStack.Clear();
        }

        private void setDirty(bool dirty)
        {
            if (isDirty == dirty)
            {
                return;
            }

            isDirty = dirty;
            dirtyStateChanged.OnNext(dirty);
        }
    }

    /// <summary>
    /// Several actions as one step: done in order, undone in reverse order.
    /// </summary>
    public class TransactionalAction : IUndoableAction
    {
        private readonly List<IUndoableAction> actions;
        private readonly bool undoInReverseOrder;

        public TransactionalAction(string name, IEnumerable<IUndoableAction> actions, bool undoInReverseOrder)
        {
            Name = name;
            this.actions = actions.ToList();
            this.undoInReverseOrder = undoInReverseOrder;
        }

        public string Name { get; }

        public void Do()
        {
            actions.ForEach(action => action.Do());
        }

        public void Undo()
        {
            IEnumerable<IUndoableAction> order = undoInReverseOrder ? Enumerable.Reverse(actions) : actions;
            foreach (IUndoableAction action in order)
            {
                action.Undo();
            }
        }
    }

    /// <summary>
    /// Sets a public property of an object back and forth through reflection.
    /// </summary>
    public class PropertyChangedAction : IUndoableAction
    {
        private readonly string propertyName;
        private readonly object target;
        private readonly object oldValue;
        private readonly object newValue;

        public PropertyChangedAction(string propertyName, object target, object oldValue, object newValue, string name = null)
        {
            this.propertyName = propertyName;
            this.target = target;
            this.oldValue = oldValue;
            this.newValue = newValue;
            Name = name ?? propertyName;
        }

        public string Name { get; }

        public void Do() => target.GetType().GetProperty(propertyName).SetValue(target, newValue);

        public void Undo() => target.GetType().GetProperty(propertyName).SetValue(target, oldValue);
    }
}
