/*
 * Keeps a linear undo and redo history of image edits: an ordered list of operations plus
 * CurrentOperation, the last applied step, whose position is looked up again with IndexOf on each
 * query. Undo steps back one and returns the new current step with the one undone, Redo steps
 * forward, and Add discards any steps after the current one before appending. The Operation
 * subclasses hold the before and after state of each kind of edit, such as crop rectangles, images
 * and strokes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using TelvoLia.SDK.DTO.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.EditHistory
{
    public class History
    {
        private readonly List<Operation> _history;

        public History()
        {
            _history = new List<Operation>();
        }

        /// <summary>
        /// Out-of-range indexes, including -1, give None instead of throwing, which Undo relies on
        /// when stepping back from the first entry.
        /// </summary>
        public Option<Operation> this[int index]
        {
            get => index >= 0 && index < Count ? Some(_history[index]) : None;
        }

        public Option<Operation> CurrentOperation { get; private set; }

        public int Count => _history.Count;

        /// <summary>
        /// True whenever the current step is in the list, even at index 0; undoing there returns
        /// (None, first step) and leaves CurrentOperation as None.
        /// </summary>
        public bool CanUndo()
        {
            var operationIndex = GetCurrentOperationIndex();

            return operationIndex.Match(index => true, () => false);
        }

        /// <summary>
        /// With the current step at index i, redo needs i &lt; Count - 1; with none current, any
        /// non-empty list can redo from its head, so three entries with the current at index 2
        /// cannot redo.
        /// </summary>
        public bool CanRedo() =>
            GetCurrentOperationIndex().Match(index => index < Count - 1, () => _history.Count > 0);

        public (Option<Operation> newOperation, Option<Operation> forRemove) Undo()
        {
            if (!CanUndo()) return (None, None);

            var operationIndex = GetCurrentOperationIndex();

            return operationIndex.Match(index =>
            {
                CurrentOperation = this[index - 1];
                return (this[index - 1], this[index]);
            }, () => (None, None));
        }

        public Option<Operation> Redo() => CanRedo() ? GetCurrentOperationIndex().Match(index => CurrentOperation = this[index + 1],
            () => CurrentOperation = _history.HeadOrNone()) : None;

        /// <summary>
        /// Adding after an undo drops the redo tail: with [A, B, C] and A current, B and C go and
        /// adding D gives [A, D]; with no step current the list is cleared.
        /// </summary>
        public void Add(Some<Operation> operation)
        {
            if (CanRedo())
            {
                GetCurrentOperationIndex().Match(index => _history.RemoveRange(index + 1, Count - (index + 1)),
                    () => _history.Clear());
            }

            _history.Add(operation);
            CurrentOperation = operation;
        }

        public void Clear()
        {
            _history.Clear();
            CurrentOperation = None;
        }

        /// <summary>
        /// IndexOf compares with Equals, which none of the operation types here override, so the
        /// current step is matched by reference.
        /// </summary>
        private Option<int> GetCurrentOperationIndex() =>
            CurrentOperation.Match(operation =>
            {
                var index = _history.IndexOf(operation);
                return index >= 0 ? Some(index) : None;
            }, () => None);
    }

    public abstract class Operation
    {
        protected Operation(OperationType operationType)
        {
            this.OperationType = operationType;
        }

        protected Operation(OperationType operationType, StrokeCollection strokeCollection) : this(operationType)
        {
            StrokeCollection = strokeCollection;
        }

        public OperationType OperationType { get; }
        public StrokeCollection StrokeCollection { get; }
    }

    public class RotateOperation : Operation
    {
        public RotateOperation(double angle, bool isCropRectHorizontalBefore, bool isCropRectHorizontalAfter, Rect cropRectBefore, Rect cropRectAfter, StrokeCollection strokeCollection) 
            : base(OperationType.Rotate, strokeCollection)
        {
            Angle = angle;
            CropRectBefore = cropRectBefore;
            CropRectAfter = cropRectAfter;
            IsCropRectHorizontalBefore = isCropRectHorizontalBefore;
            IsCropRectHorizontalAfter = isCropRectHorizontalAfter;
        }

        public double Angle { get; }
        public Rect CropRectBefore { get; }
        public Rect CropRectAfter { get; }
        public bool IsCropRectHorizontalBefore { get; }
        public bool IsCropRectHorizontalAfter { get; }
    }

    public class FlipOperation : Operation
    {
        public FlipOperation(OperationType flipType, Rect cropRectBefore, Rect cropRectAfter, StrokeCollection strokeCollection) 
            : base(flipType, strokeCollection)
        {
            // Any type other than a horizontal or vertical flip throws ArgumentException.
            if (!flipType.IsFlip())
                throw new System.ArgumentException("flipType");

            Type = flipType;
            CropRectBefore = cropRectBefore;
            CropRectAfter = cropRectAfter;
        }

        public OperationType Type { get; }
        public Rect CropRectBefore { get; }
        public Rect CropRectAfter { get; }
    }

    public class CropOperation : Operation
    {
        /// <summary>
        /// New and previous values are interleaved in the parameters, so pass them in order with
        /// care: cropRectAfter is the seventh.
        /// </summary>
        public CropOperation(BitmapImage image, BitmapImage markup, Rect cropRectBefore, StrokeCollection strokeCollection,
            BitmapImage previouseImage, BitmapImage previouseMarkup, Rect cropRectAfter, StrokeCollection previouseStrokeCollection) 
            : base(OperationType.Crop, strokeCollection)
        {
            CropRectBefore = cropRectBefore;
            CropRectAfter = cropRectAfter;
            Image = image;
            PreviouseImage = previouseImage;
            Markup = markup;
            PreviouseMarkup = previouseMarkup;
            PreviouseStrokeCollection = previouseStrokeCollection;
        }

        public Rect CropRectBefore { get; }
        public Rect CropRectAfter { get; }
        public BitmapImage Image { get; }
        public BitmapImage PreviouseImage { get; }
        public BitmapImage Markup { get; }
        public BitmapImage PreviouseMarkup { get; }
        public StrokeCollection PreviouseStrokeCollection { get; }
    }

    public class VectorMarkupOperation : Operation
    {
        public VectorMarkupOperation(StrokeCollection strokeCollection) : base(OperationType.VectorMarkup, strokeCollection)
        {
        }
    }

    public class ClearMarkupOperation : Operation
    {
        public ClearMarkupOperation(StrokeCollection strokeCollection, Option<System.Windows.Media.Imaging.BitmapImage> markup) 
            : base(OperationType.ClearMarkup, strokeCollection) => Markup = markup;

        public Option<System.Windows.Media.Imaging.BitmapImage> Markup { get; }
    }
}
