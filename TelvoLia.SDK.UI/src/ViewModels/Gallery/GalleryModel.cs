/*
 * Backs a gallery window that shows one form attachment image at a time, with an optional raster
 * markup overlay, and steps through the answers of a question. In view mode the image comes
 * straight from storage. In edit mode the user works on EditingImage and EditingMarkup copies plus
 * ink Strokes: rotate and flip only change the edit page's transform, and crop replaces the
 * working image. Each edit is pushed to History with before and after snapshots, and undo, redo
 * and reset replay those records. Saving, and rotating outside edit mode, re-read the stored file,
 * write a new attachment file and markup file to temporary storage and swap the attachment in the
 * web engine, serialized by the engine's SaveSemaphore.
 */
using LanguageExt;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.UI.EditHistory;
using TelvoLia.SDK.UI.Utils;
using Point = System.Windows.Point;
using TelvoLia.SDK.UI.Views.Pages.Gallery;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.DTO.Voting;
using LanguageExt.Common;
using TelvoLia.SDK.UI.Voting;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.UI.Commands;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.Gallery
{
    /// <summary>
    /// Both pages receive this model in their constructors, and the model drives them directly
    /// through their Rotate, Flip, Crop, GetTransform and ResetTransform methods. The page
    /// transform and the crop rectangle kept here therefore have to change together.
    /// </summary>
    public class GalleryModel: ViewModelBase, IGalleryViewModel
    {
        /// <summary>
        /// These read the resource on every access instead of caching it. The rotate message is
        /// shown as is in one place and used as a format string with one argument in another.
        /// </summary>
        private static string TitleWindowGallery => ResourceHandler.GetResource<string>("Gallery.TitleWindowGallery");
        private static string TitleWindowEditGallery => ResourceHandler.GetResource<string>("Gallery.TitleWindowEditGallery");
        private static string RotateErrorMessage => ResourceHandler.GetResource<string>("Gallery.RotateErrorMessage");
        private static string ImageIsTooBigErrorMessage => ResourceHandler.GetResource<string>("Gallery.ImageIsTooBigErrorMessage");
        private bool _isEditable;
        /// <summary>
        /// Decoded current attachment, converted to 96 DPI. Edit, Undo's reset branch and Save all
        /// clone from it, and it is not changed while editing.
        /// </summary>
        private BitmapImage _image;
        /// <summary>
        /// Working copy shown in edit mode. Crop replaces it, and undo and redo restore it from
        /// CropOperation snapshots.
        /// </summary>
        private BitmapImage _editingImage;
        private bool _editInProgress;
        /// <summary>
        /// Raster overlay read from the stored file named "markup_" plus the attachment's local
        /// file name. It is null when that file is absent.
        /// </summary>
        private BitmapImage _markup;
        private BitmapImage _editingMarkup;
        private bool _isEditMode;
        private readonly History _history;
        private readonly GalleryViewPage _galleryViewPage;
        private readonly GalleryEditPage _galleryEditPage;
        private string _questionLabel;
        private string _answerLabel;
        private SolidColorBrush _selectedColor;
        /// <summary>
        /// Ink drawn in edit mode. Every history record stores a clone of it, so undo and redo can
        /// put back the matching set.
        /// </summary>
        private StrokeCollection _strokes;
        private double _selectedThickness;
        private GalleryTextStyles _textStyle;
        private bool _isCropMode;
        /// <summary>
        /// Region of the image to keep when saving, in the same units as _realImageWidth and
        /// _realImageHeight. It is set to the full image when editing starts, and flips, rotations
        /// and crops move it.
        /// </summary>
        private Rect _currentCropRect;
        /// <summary>
        /// Size of the current working image. It is taken from Image on load and replaced with the
        /// cropped size after each crop; Flip and Rotate use it as the extent to mirror or shift
        /// against.
        /// </summary>
        private double _realImageWidth;
        private double _realImageHeight;
        private FormAttachment _attachment;
        /// <summary>
        /// Set once the overlay has been cleared in this session, so Save builds new markup on an
        /// empty bitmap instead of loading the stored markup file.
        /// </summary>
        private bool _markupCleared;
        private bool _isZoomResetEnable;
        /// <summary>
        /// New image and markup files are written through this manager, and the web engine receives
        /// them by their path under its temp folder.
        /// </summary>
        private readonly ITemporaryFileManager _tempFileManager;
        private readonly IFileManager _fileManager;

        /// <summary>
        /// These setters, like every other setter in this model, raise the change notification on
        /// each assignment, even when the value does not change.
        /// </summary>
        public bool IsZoomResetEnable
        {
            get { return _isZoomResetEnable; }
            set
            {
                _isZoomResetEnable = value;
                OnPropertyChanged(nameof(IsZoomResetEnable));
            }
        }

        private bool _isZoomInEnable;

        public bool IsZoomInEnable
        {
            get { return _isZoomInEnable; }
            set
            {
                _isZoomInEnable = value;
                OnPropertyChanged(nameof(IsZoomInEnable));
            }
        }

        private bool _isZoomOutEnable;

        public bool IsZoomOutEnable
        {
            get { return _isZoomOutEnable; }
            set
            {
                _isZoomOutEnable = value;
                OnPropertyChanged(nameof(IsZoomOutEnable));
            }
        }

        /// <summary>
        /// True while the crop rectangle's width runs along the working image's width. Each Rotate
        /// call toggles it, and Flip and Rotate pick between width and height by it. Example: after
        /// one quarter turn it is false, so a horizontal flip mirrors the rectangle's X against
        /// _realImageHeight.
        /// </summary>
        private bool _isCropRectHorizontal;

        /// <summary>
        /// Entries from this model go straight to the logger passed to the base constructor.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;
        public ICommand CloseWindowCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand RotateCommand { get; }
        public ICommand RotateWithoutSaveCommand { get; }
        public ICommand CropCommand { get; }
        public ICommand NavigateLeftCommand { get; }
        public ICommand NavigateRightCommand { get; }
        public ICommand SelectedColorCommand { get; }
        public ICommand TextStyleCommand { get; }
        public ICommand SelectedThicknessCommand { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }
        public ICommand ClearMarkupCommand { get; }
        public ICommand FlipHorizontalCommand { get; }
        public ICommand FlipVerticalCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand ViewBackCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ResetAllCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ZoomInCommand { get; }
        public ICommand ZoomOutCommand { get; }
        public ICommand ZoomResetCommand { get; }
        public GalleryRequestDTO GalleryRequest { get; }
        public FormAttachment[] FormAttachments { get; }
        public WebEngineBase WebEngine { get; }
        public Window View { get; set; }
        /// <summary>
        /// Read from the engine on each access, not captured at construction.
        /// </summary>
        public bool ResponseOpenedInViewMode => WebEngine.IsViewMode;

        /// <summary>
        /// Built by the web engine when the page opens the gallery; it shows the requested answer
        /// first. Rotating outside edit mode and saving write a new attachment through the engine.
        /// </summary>
        public GalleryModel(IEventBus eventBus, IUserContext userContext, ITemporaryFileManager tempFileManager,
            IFileManager fileManager, GalleryRequestDTO galleryRequest, FormAttachment[] formAttachments,
            WebEngineBase webEngine, ILogger logger) : base(eventBus, userContext, logger)
        {
            _tempFileManager = tempFileManager;
            _fileManager = fileManager;
            GalleryRequest = galleryRequest;
            FormAttachments = formAttachments;
            WebEngine = webEngine;
            // Copied once here, so a later change to the request's flag does not reach this model.
            IsEditable = galleryRequest.IsEditable;
            _history = new History();
            _strokes = new StrokeCollection();
            // Pen defaults, red with thickness 4, which DrawingAttributes hands to new strokes.
            _selectedColor = new SolidColorBrush(Colors.Red);
            _selectedThickness = 4;
            _isCropRectHorizontal = true;
            // Both pages are built once and kept, and the Page property swaps between them. Edit
            // page state such as its transform survives a switch unless the IsEditMode setter
            // resets it.
            _galleryViewPage = new GalleryViewPage(this);
            _galleryEditPage = new GalleryEditPage(this);

            // Closing first runs CloseWindow, which may ask to save, and then announces the
            // return. BackCommand only runs CloseWindow, and ViewBackCommand only announces.
            CloseWindowCommand = new ActionCommand<IGalleryViewModel>(() => { CloseWindow(); EventBus.Publish(new BackFromGallery()); }, this, UICommands.GalleryCloseWindow);
            ViewBackCommand = new ActionCommand<IGalleryViewModel>(() => EventBus.Publish(new BackFromGallery()), this, UICommands.GalleryBack);
            BackCommand = new ActionCommand<IGalleryViewModel>(CloseWindow, this, UICommands.GalleryBack);
            // ResetAll undoes every step. Leaving edit mode afterwards also clears the history,
            // the strokes and the page transform.
            CancelCommand = new ActionCommand<IGalleryViewModel>(() => { ResetAll(); IsEditMode = false; }, this, UICommands.GalleryCancel);
            // The IsEditMode setter runs first and clears the history, strokes and page transform.
            // Only then are the working copies cloned from the stored image and markup and the
            // crop rectangle set to the full image. The command stays disabled until Image is
            // loaded, because the initial load is not awaited.
            EditCommand = new ActionCommand<IGalleryViewModel>(() =>
            {
                IsEditMode = true;
                EditingImage = Image.Clone();
                EditingMarkup = Markup?.Clone();
                _currentCropRect = new Rect(0, 0, _realImageWidth, _realImageHeight);
                _isCropRectHorizontal = true;
            }, this, UICommands.GalleryEdit, Some(() => IsEditable && Image != null));
            // Writes the attachment's stored bytes to the chosen path. When no data comes back,
            // nothing is written and no message is shown.
            DownloadCommand = new ActionCommand<IGalleryViewModel>(async () =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { FileName = Attachment.FileName };
                if (dialog.ShowDialogEx() == true)
                {
                    await (await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, Attachment.ResponseOfflineId, Attachment.LocalFileName))
                        .IfSomeAsync(data => File.WriteAllBytesAsync(dialog.FileName, data));
                }
            }, this, UICommands.GalleryDownload);
            // DoRotate runs once here and returns the action the command keeps. Unlike
            // RotateWithoutSaveCommand, it rewrites the stored attachment at once instead of
            // adding an undoable edit.
            RotateCommand = new ActionCommand<IGalleryViewModel>(DoRotate(), this, UICommands.GalleryRotate, Some(() => IsEditable), Constants.AnalyticEvents.Gallery.Rotate);
            // Turns only the edit page by 270 degrees and records a RotateOperation. The change
            // can be undone and reaches the file only on Save.
            RotateWithoutSaveCommand = new ActionCommand<IGalleryViewModel>(() => Rotate(270), this, UICommands.GalleryRotateWithoutSave, None, Constants.AnalyticEvents.Gallery.Rotate);
            // Switching crop mode off performs the crop, through the IsCropMode setter.
            CropCommand = new ActionCommand<IGalleryViewModel>(() => IsCropMode = !IsCropMode, this, UICommands.GalleryCrop, None, Constants.AnalyticEvents.Gallery.Crop);
            // Navigation moves the request's own Position before loading. FooterText and the
            // navigation flags read that Position, and they update once UpdateAttachment raises
            // their notifications.
            NavigateLeftCommand = new ActionCommand<IGalleryViewModel>(() =>
            {
                GalleryRequest.Position--;
                SetCurrentAttachment(GalleryRequest.Position);
            }, this, UICommands.GalleryNavigateLeft, Some(() => NavigationLeftEnabled));
            NavigateRightCommand = new ActionCommand<IGalleryViewModel>(() =>
            {
                GalleryRequest.Position++;
                SetCurrentAttachment(GalleryRequest.Position);
            }, this, UICommands.GalleryNavigateRight, Some(() => NavigationRightEnabled));
            // The color and thickness setters also notify DrawingAttributes, which supplies the
            // pen for new strokes.
            SelectedColorCommand = new ParameteredRelayCommand<IGalleryViewModel, SolidColorBrush>(brush => SelectedColor = brush, this, UICommands.GallerySetFillColor);
            TextStyleCommand = new ParameteredRelayCommand<IGalleryViewModel, GalleryTextStyles>(style => TextStyle = style, this, UICommands.GallerySetTextStyle);
            SelectedThicknessCommand = new ParameteredRelayCommand<IGalleryViewModel, double>(thickness => SelectedThickness = thickness, this, UICommands.GallerySetLineSize);
            UndoCommand = new ActionCommand<IGalleryViewModel>(Undo, this, UICommands.GalleryUndo, Some(() => IsUndoAvailable), Constants.AnalyticEvents.Gallery.Undo);
            RedoCommand = new ActionCommand<IGalleryViewModel>(Redo, this, UICommands.GalleryRedo, Some(() => IsRedoAvailable), Constants.AnalyticEvents.Gallery.Redo);
            ClearMarkupCommand = new ActionCommand<IGalleryViewModel>(ClearMarkup, this, UICommands.GalleryClearMarkup, Some(() => IsClearMarkupAvailable), Constants.AnalyticEvents.Gallery.ClearMarkup);
            FlipHorizontalCommand = new ActionCommand<IGalleryViewModel>(() => Flip(true), this, UICommands.GalleryFlipHorizontal, None, Constants.AnalyticEvents.Gallery.Flip);
            FlipVerticalCommand = new ActionCommand<IGalleryViewModel>(() => Flip(false), this, UICommands.GalleryFlipVertical, None, Constants.AnalyticEvents.Gallery.Flip);
            // Enabled only while History holds an applied edit.
            SaveCommand = new ActionCommand<IGalleryViewModel>(async () => await Save(), this, UICommands.GallerySave, Some(() => IsModified), Constants.AnalyticEvents.Gallery.Save);
            ResetAllCommand = new ActionCommand<IGalleryViewModel>(ResetAll, this, UICommands.GalleryResetAll, None, Constants.AnalyticEvents.Gallery.ResetAll);
            // The zoom commands only publish events, and this model keeps no zoom state.
            ZoomInCommand = new ActionCommand<IGalleryViewModel>(() => EventBus.Publish(new GalleryZoomInRequested()), this, UICommands.GalleryZoomIn);
            ZoomOutCommand = new ActionCommand<IGalleryViewModel>(() => EventBus.Publish(new GalleryZoomOutRequested()), this, UICommands.GalleryZoomOut);
            ZoomResetCommand = new ActionCommand<IGalleryViewModel>(() => EventBus.Publish(new GalleryZoomResetRequested()), this, UICommands.GalleryZoomReset);

            // Not awaited, so Image stays null until the file has been read and decoded.
            SetCurrentAttachment(GalleryRequest.Position);
        }
        #region Binding properties
        public bool IsEditable
        {
            get => _isEditable;
            set
            {
                _isEditable = value;
                OnPropertyChanged(nameof(IsEditable));
            }
        }

        public FormAttachment Attachment
        {
            get => _attachment;
            set
            {
                _attachment = value;
                OnPropertyChanged(nameof(Attachment));
            }
        }

        public BitmapImage Image
        {
            get => _image;
            set
            {
                _image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        public BitmapImage EditingImage
        {
            get => _editingImage;
            set
            {
                _editingImage = value;
                OnPropertyChanged(nameof(EditingImage));
            }
        }

        public BitmapImage Markup
        {
            get => _markup;
            set
            {
                _markup = value;
                OnPropertyChanged(nameof(Markup));
            }
        }

        public BitmapImage EditingMarkup
        {
            get => _editingMarkup;
            set
            {
                _editingMarkup = value;
                OnPropertyChanged(nameof(EditingMarkup));
            }
        }

        public string QuestionLabel
        {
            get => _questionLabel;
            set
            {
                _questionLabel = value;
                OnPropertyChanged(nameof(QuestionLabel));
            }
        }
        public string AnswerLabel
        {
            get => _answerLabel;
            set
            {
                _answerLabel = value;
                OnPropertyChanged(nameof(AnswerLabel));
            }
        }


        public bool EditInProgress
        {
            get => _editInProgress;
            set
            {
                _editInProgress = value;
                OnPropertyChanged(nameof(EditInProgress));
            }
        }
        #endregion

        #region Page properties
        public string WindowTitle => IsEditMode ? TitleWindowEditGallery : TitleWindowGallery;
        public Page Page => IsEditMode ? (Page)_galleryEditPage : _galleryViewPage;
        /// <summary>
        /// Every assignment, entering or leaving, clears the history and strokes and resets the
        /// page transform, so unsaved edits are lost. CloseWindow offers to save before it sets
        /// this to false.
        /// </summary>
        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                _isEditMode = value;
                _history.Clear();
                _galleryEditPage.ResetTransform();
                Strokes.Clear();
                RaisePropertyChanged();
                OnPropertyChanged(nameof(IsEditMode));
                OnPropertyChanged(nameof(WindowTitle));
                OnPropertyChanged(nameof(Page));
            }
        }
        /// <summary>
        /// True once at least one edit is applied. Undo's reset branch handles a None current
        /// operation as "nothing applied". Example: after one flip there is one entry and a current
        /// operation; undoing it leaves no current operation, so this turns false even though the
        /// entry still counts.
        /// </summary>
        public bool IsModified => !_history.Count.Equals(0) && !_history.CurrentOperation.Equals(Option<Operation>.None);

        public SolidColorBrush SelectedColor
        {
            get => _selectedColor;
            set
            {
                _selectedColor = value;
                OnPropertyChanged(nameof(SelectedColor));
                OnPropertyChanged(nameof(DrawingAttributes));
            }
        }

        public GalleryTextStyles TextStyle
        {
            get
            {
                return _textStyle;
            }

            set
            {
                _textStyle = value;
                OnPropertyChanged(nameof(TextStyle));
            }
        }

        /// <summary>
        /// Returns a new instance on each read. The pen setters notify this property so bindings
        /// fetch the new color and width.
        /// </summary>
        public DrawingAttributes DrawingAttributes => new DrawingAttributes { Color = SelectedColor.Color, Width = SelectedThickness, Height = SelectedThickness };

        /// <summary>
        /// Any assignment of false runs Crop on the working image and the crop control's rectangle,
        /// even when crop mode was already off. CloseWindow writes the field directly, which hides
        /// the control without cropping.
        /// </summary>
        public bool IsCropMode
        {
            get => _isCropMode;
            set
            {
                _isCropMode = value;
                if (_isCropMode)
                {
                    _galleryEditPage.GetCropControl().SetVisibility(Visibility.Visible);
                }
                else
                {
                    _galleryEditPage.GetCropControl().SetVisibility(Visibility.Hidden);
                }
                if (!_isCropMode)
                {
                    Crop();
                }
                OnPropertyChanged(nameof(IsCropMode));
                OnPropertyChanged(nameof(IsUndoAvailable));
                OnPropertyChanged(nameof(IsRedoAvailable));
            }
        }
        /// <summary>
        /// Undo and redo are off while the crop control is shown. The IsCropMode setter raises both
        /// flags whenever it changes.
        /// </summary>
        public bool IsUndoAvailable => _history.CanUndo() && !IsCropMode;
        public bool IsRedoAvailable => _history.CanRedo() && !IsCropMode;
        /// <summary>
        /// Clearing is offered when there is ink or a raster overlay in the working copy.
        /// </summary>
        public bool IsClearMarkupAvailable => Strokes.Count > 0 || EditingMarkup != null;
        public double SelectedThickness
        {
            get => _selectedThickness;
            set
            {
                _selectedThickness = value;
                OnPropertyChanged(nameof(SelectedThickness));
                OnPropertyChanged(nameof(DrawingAttributes));
            }
        }
        #endregion

        /// <summary>
        /// One-based for display: Position 0 of three answers gives "1/3".
        /// </summary>
        public string FooterText => $"{GalleryRequest.Position + 1}/{GalleryRequest.Answers.Length}";
        /// <summary>
        /// Example with three answers: at Position 0 only right is enabled, at 2 only left, and at
        /// 1 both.
        /// </summary>
        public bool NavigationLeftEnabled => GalleryRequest.Position != 0 && GalleryRequest.Answers.Length != 1;
        public bool NavigationRightEnabled => GalleryRequest.Position < GalleryRequest.Answers.Length - 1 && GalleryRequest.Answers.Length != 1;

        /// <summary>
        /// Finds the attachment whose AnswerId matches the answer at index. If none matches, the
        /// previous image stays on screen. The async lambdas are not awaited, so this returns
        /// before the image is loaded.
        /// </summary>
        private void SetCurrentAttachment(long index)
        {
            FormAttachments.Find(a => a.AnswerId == GalleryRequest.Answers[index].Id)
                .IfSome(async (_) =>
                {
                    var imageData = await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, _.ResponseOfflineId, _.LocalFileName);
                    imageData.IfSome(async imageData => await UpdateAttachment(_, imageData, index));
                });
        }

        /// <summary>
        /// Same lookup and load as SetCurrentAttachment, but awaited end to end. Save relies on
        /// this, so Image already holds the saved file when Save clones it.
        /// </summary>
        private async Task SetCurrentAttachmentAsync(long index)
        {
            await FormAttachments.Find(a => a.AnswerId == GalleryRequest.Answers[index].Id).IfSomeAsync(async (_) =>
            {
                var imageData = await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, _.ResponseOfflineId, _.LocalFileName);
                await imageData.IfSomeAsync(async imageData => await UpdateAttachment(_, imageData, index));
            });
        }
         
        /// <summary>
        /// Image and Markup are set to null before decoding, so bindings drop the old bitmaps. The
        /// new image is then converted to 96 DPI, where a BitmapSource's Width and Height equal its
        /// pixel size; _realImageWidth and the crop rectangle are measured in those units.
        /// </summary>
        private async Task UpdateAttachment(FormAttachment attachment, byte[] imageData, long index)
        {
            Attachment = attachment;
            Image = null;
            Markup = null;
            Image = ImageUtils.CreateBitmapImageFromBytes(imageData);
            Image = ImageUtils.ConvertTo96Dpi(Image);
            _realImageWidth = Image.Width;
            _realImageHeight = Image.Height;
            _markupCleared = false;
            GC.Collect();
            // The overlay is looked up by the "markup_" prefix on the attachment's file name. When
            // it is missing, Markup stays null from the reset above.
            var markupdata = await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, attachment.ResponseOfflineId, "markup_" + attachment.LocalFileName);
            markupdata.IfSome(markupData =>
            {
                Markup = ImageUtils.CreateBitmapImageFromBytes(markupData);
                Markup = ImageUtils.ConvertTo96Dpi(Markup);
            });
            // Labels and the navigation flags are refreshed last, after the new position's data is
            // in place.
            QuestionLabel = GalleryRequest.Question.Label;
            AnswerLabel = GalleryRequest.Answers[index].Label;
            OnPropertyChanged(nameof(NavigationLeftEnabled));
            OnPropertyChanged(nameof(NavigationRightEnabled));
            OnPropertyChanged(nameof(FooterText));
        }

        /// <summary>
        /// History.Undo returns the record that is now current and the one just undone. Most cases
        /// restore the undone record's before state, while ink after undoing a stroke or a clear
        /// comes from the snapshot of the record now current. When no record is current any more,
        /// everything is rebuilt from the stored Image and Markup.
        /// </summary>
        private void Undo()
        {
            var (currentOperation, previous) = _history.Undo();
            currentOperation.Match(
                currentOperation =>
                {
                    previous.IfSome(previouse =>
                    {
                        switch (previouse)
                        {
                            // Undoing the first record falls to the reset branch below instead,
                            // and that branch clears the strokes.
                            case VectorMarkupOperation o:
                                Strokes = currentOperation.StrokeCollection.Clone();
                                break;
                            // A crop is reverted from the copies taken just before it, and the
                            // working size is read back from that image.
                            case CropOperation o:
                                EditingImage = o.PreviouseImage;
                                EditingMarkup = o?.PreviouseMarkup;
                                _realImageWidth = o.PreviouseImage.Width;
                                _realImageHeight = o.PreviouseImage.Height;
                                Strokes = o.PreviouseStrokeCollection.Clone();
                                _currentCropRect = o.CropRectBefore;
                                break;
                            // Turns the page back by the negated angle, so undoing a 270 rotation
                            // rotates by -270. The crop rectangle and orientation flag return to
                            // their recorded before values.
                            case RotateOperation o:
                                _galleryEditPage.Rotate(o.Angle * (-1));
                                _currentCropRect = o.CropRectBefore;
                                _isCropRectHorizontal = o.IsCropRectHorizontalBefore;
                                break;
                            // A flip undoes itself, so the same flip is applied again. The axis is
                            // swapped when the rectangle is not horizontal, as in Flip.
                            case FlipOperation o:
                                _galleryEditPage.Flip(o.OperationType.Equals(OperationType.HorizontalFlip) == _isCropRectHorizontal);
                                _currentCropRect = o.CropRectBefore;
                                break;
                            case ClearMarkupOperation o:
                                // ClearMarkup is reverted from the current operation's stroke
                                // snapshot, and the raster markup from the clear's own one; the
                                // stored markup counts as cleared only if it was gone before.
                                Strokes = currentOperation.StrokeCollection.Clone();
                                EditingMarkup = o.Markup.MatchUnsafe(markup => markup.Clone(), () => null);
                                _markupCleared = o.Markup.IsNone;
                                break;
                            default:
                                Logger.Error("Unsupported Operation Type");
                                break;
                        }
                    });
                },
                () =>
                {
                    // With no applied record left, the unedited state is rebuilt: the transform is
                    // reset, the working copies are cloned again from Image and Markup, the
                    // strokes are cleared and the crop rectangle covers the full image.
                    _galleryEditPage.ResetTransform();
                    EditingImage = Image.Clone();
                    EditingMarkup = Markup?.Clone();
                    _markupCleared = false;
                    Strokes.Clear();
                    _realImageWidth = Image.Width;
                    _realImageHeight = Image.Height;
                    _currentCropRect = new Rect(0, 0, _realImageWidth, _realImageHeight);
                });

            // EditingImage is notified even when it did not change, and the availability flags are
            // refreshed.
            OnPropertyChanged(nameof(EditingImage));
            RaisePropertyChanged();
        }
        /// <summary>
        /// History.Redo returns the record being reapplied, and each case puts back its after
        /// state: the same rotation angle, the flip again, ink from the record's snapshot, or the
        /// crop's stored result. Nothing happens when there is nothing to redo.
        /// </summary>
        private void Redo()
        {
            _history.Redo().IfSome(current =>
            {
                switch (current)
                {
                    case RotateOperation o:
                        _galleryEditPage.Rotate(o.Angle);
                        _currentCropRect = o.CropRectAfter;
                        _isCropRectHorizontal = o.IsCropRectHorizontalAfter;
                        break;
                    case FlipOperation o:
                        _galleryEditPage.Flip(o.OperationType.Equals(OperationType.HorizontalFlip) == _isCropRectHorizontal);
                        _currentCropRect = o.CropRectAfter;
                        break;
                    case VectorMarkupOperation o:
                        Strokes = o.StrokeCollection.Clone();
                        break;
                    case CropOperation o:
                        EditingImage = o.Image.Clone();
                        EditingMarkup = o.Markup?.Clone();
                        Strokes = o.StrokeCollection.Clone();
                        _currentCropRect = o.CropRectAfter;
                        // After a crop the working size equals the kept rectangle, so it is taken
                        // from CropRectAfter.
                        _realImageWidth = o.CropRectAfter.Width;
                        _realImageHeight = o.CropRectAfter.Height;
                        break;
                    case ClearMarkupOperation o:
                        Strokes.Clear();
                        EditingMarkup = null;
                        _markupCleared = true;
                        break;
                    default:
                        Logger.Error("Unsupported Operation Type");
                        break;
                }

                RaisePropertyChanged();
            });
        }

        private void CloseWindow()
        {
            // The field is set directly, so hiding the crop control here does not run Crop through
            // the setter.
            _isCropMode = false;
            _galleryEditPage.GetCropControl().SetVisibility(Visibility.Hidden);
            OnPropertyChanged(nameof(IsCropMode));
            // If an edit is applied, the user chooses between save and discard. Either way edit
            // mode is left in the callback, after any save has completed. With no applied edit,
            // edit mode is left at once.
            if (IsModified)
            {
                var dialog = new CustomDialog(EventBus, new CustomDialogRequest(
                    "Save changes",
                    "Do you want to save changes for the current image?",
                    new CustomDialogButton[]
                    {
                            CommonDialogs.CustomDialogButtonExtensions.GetSaveButton(CustomDialogButtonKind.POSITIVE, true),
                            CommonDialogs.CustomDialogButtonExtensions.GetDiscardButton(CustomDialogButtonKind.NEUTRAL, false),
                    }
                ), async (kind) =>
                {
                    if (kind == CustomDialogButtonKind.POSITIVE)
                    {
                        await Save();
                    }
                    IsEditMode = false;
                });

                dialog.ShowDialogEx();
            }
            else
            {
                IsEditMode = false;
            }
        }

        private void ResetAll()
        {
            // With N records applied, this loop calls Undo until CanUndo turns false. The last
            // Undo finds no current record and rebuilds from Image and Markup.
            while (_history.CanUndo())
            {
                Undo();
            }
            RaisePropertyChanged();
            OnPropertyChanged(nameof(EditingImage));
            OnPropertyChanged(nameof(EditingMarkup));
        }

        private void Flip(bool isHorizontal)
        {
            // While the rectangle is not horizontal, a horizontal request flips the page's
            // vertical axis, and the reverse.
            if (_isCropRectHorizontal)
            {
                _galleryEditPage.Flip(isHorizontal);
            }
            else
            {
                _galleryEditPage.Flip(!isHorizontal);
            }

            var cropRectBefore = new Rect(_currentCropRect.X, _currentCropRect.Y, _currentCropRect.Width, _currentCropRect.Height);
            // The kept rectangle is mirrored within the working extent along the flipped axis.
            // Example: extent 1000, X 100 and width 300 give a new X of 1000 - 300 - 100 = 600.
            // When the rectangle is not horizontal, its X runs along the image height, so that
            // height is the extent used.
            if (isHorizontal)
            {
                if (_isCropRectHorizontal)
                {
                    _currentCropRect.X = _realImageWidth - _currentCropRect.Width - _currentCropRect.X;
                }
                else
                {
                    _currentCropRect.X = _realImageHeight - _currentCropRect.Width - _currentCropRect.X;
                }
            }
            else
            {
                if (_isCropRectHorizontal)
                {
                    _currentCropRect.Y = _realImageHeight - _currentCropRect.Height - _currentCropRect.Y;
                }
                else
                {
                    _currentCropRect.Y = _realImageWidth - _currentCropRect.Height - _currentCropRect.Y;
                }
            }

            // The record keeps both rectangles and a stroke snapshot for undo and redo.
            _history.Add(new FlipOperation(
                isHorizontal ? OperationType.HorizontalFlip : OperationType.VerticalFlip,
                cropRectBefore,
                _currentCropRect,
                Strokes.Clone()
            ));
            RaisePropertyChanged();
        }

        private void Rotate(double angle)
        {
            // The kept rectangle follows the page. Matrix.Rotate turns it about the origin, which
            // can put it at negative coordinates, and the page's scale transform is applied after.
            _galleryEditPage.Rotate(angle);
            var cropRectBefore = new Rect(_currentCropRect.X, _currentCropRect.Y, _currentCropRect.Width, _currentCropRect.Height);
            var matrix = new Matrix();
            matrix.Rotate(angle);
            _currentCropRect.Transform(matrix);
            _currentCropRect.Transform(_galleryEditPage.GetScaleTransform().Value);

            // Negative offsets are shifted back by the extent along that axis. Example with an
            // identity scale, a 1000 by 500 image, horizontal rectangle (0,0,1000,500) and angle
            // 270: the rotation maps the rectangle to about (0,-1000,500,1000); Y is negative, so
            // Y becomes 1000 + -1000 = 0, giving (0,0,500,1000).
            if (_currentCropRect.Y < 0)
            {
                if (_isCropRectHorizontal)
                {
                    _currentCropRect.Y = _realImageWidth + _currentCropRect.Y;
                }
                else
                {
                    _currentCropRect.Y = _realImageHeight + _currentCropRect.Y;
                }
            }

            if (_currentCropRect.X < 0)
            {
                if (_isCropRectHorizontal)
                {
                    _currentCropRect.X = _realImageHeight + _currentCropRect.X;
                }
                else
                {
                    _currentCropRect.X = _realImageWidth + _currentCropRect.X;
                }
            }
            // The orientation flag toggles on every call, whatever the angle. Anything still
            // negative after the shift is clamped to 0.
            _isCropRectHorizontal = !_isCropRectHorizontal;
            if (_currentCropRect.X < 0)
            {
                _currentCropRect.X = 0;
            }

            if (_currentCropRect.Y < 0)
            {
                _currentCropRect.Y = 0;
            }

            // Before and after orientation are stored, so undo and redo can set the flag directly.
            _history.Add(new RotateOperation(
                angle,
                !_isCropRectHorizontal,
                _isCropRectHorizontal,
                cropRectBefore,
                _currentCropRect,
                Strokes.Clone()
            ));
            RaisePropertyChanged();
        }

        private void ClearMarkup()
        {
            // Ink and overlay are snapshotted before clearing, so Undo can put them back.
            _history.Add(new ClearMarkupOperation(Strokes.Clone(), EditingMarkup?.Clone()));
            Strokes.Clear();
            EditingMarkup = null;
            _markupCleared = true;
            RaisePropertyChanged();
        }

        private async Task<Option<byte[]>> Rotate(byte[] imageData, double rotate)
        {
            // JPEG data goes through two fixed file names in the temp folder: the original is
            // written with FileMode.Create, overwriting any earlier temp.dat, and
            // ImageUtils.RotateJPEG works from those paths. Other formats are rotated in memory.
            // Only the non-JPEG error message is formatted with text from ImageUtils.
            if (Attachment.MimeType.Contains("image/jpeg"))
            {
                var tempOriginalPath = $"{_tempFileManager.GetTempPath()}\\temp.dat";
                var tempRotatedPath = $"{_tempFileManager.GetTempPath()}\\rotated.dat";
                using (var stream = new FileStream(tempOriginalPath, System.IO.FileMode.Create))
                {
                    await stream.WriteAsync(imageData, 0, imageData.Length);
                    return ImageUtils.RotateJPEG(tempOriginalPath, tempRotatedPath, rotate, () => ShowErrorDialog(RotateErrorMessage));
                }
            }
            else
            {
                return ImageUtils.RotateOtherFormats(imageData, rotate, (message) => ShowErrorDialog(string.Format(RotateErrorMessage, message)));
            }
        }

        /// <summary>
        /// Builds the handler for RotateCommand. It holds the engine's SaveSemaphore for the whole
        /// run, so it cannot overlap a Save. It reads the stored file on a pool thread through
        /// Task.Run and stores the rotated result as a new attachment. The finally block releases
        /// the semaphore even when no data or no rotated result comes back, and in that case no
        /// attachment is swapped.
        /// </summary>
        private Action DoRotate()
        {
            return async () =>
            {
                try
                {
                    await WebEngine.SaveSemaphore.WaitAsync();
                    EditInProgress = true;
                    await Task.Run(async () =>
                    {
                        await (await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, Attachment.ResponseOfflineId, Attachment.LocalFileName)).IfSomeAsync(async (imageData) =>
                        {
                            // The image is passed 270 and the overlay -90, and each goes through
                            // its own ImageUtils routine.
                            var rotatedData = await Rotate(imageData, 270);
                            await rotatedData.IfSomeAsync(async (data) =>
                            {
                                var rotated = Attachment.Copy();
                                // The rotated copy is stored as a new attachment. Id 0, state
                                // OnlyClient and an empty Version mark it as new, and the file name
                                // is derived from those fields, so it differs from the source file
                                // name.
                                rotated.Id = 0;
                                rotated.State = AttachmentState.OnlyClient;
                                rotated.Version = string.Empty;
                                rotated.LocalFileName = DTOTransformations.GenerateFormAttachmentSignature(rotated.Name, rotated.QuestionId, rotated.AnswerId, rotated.Version);

                                await _tempFileManager.AddFileFrom(rotated.LocalFileName, data);
                                // The overlay is read under the old file name and written under
                                // "markup_" plus the new name, deleting any file already at that
                                // name first. If the old attachment has no overlay, none is
                                // written.
                                await (await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, Attachment.ResponseOfflineId, "markup_" + Attachment.LocalFileName)).IfSomeAsync(async (markupData) =>
                                {
                                    var markupFilename = "markup_" + rotated.LocalFileName;
                                    var rotatedMarkup = ImageUtils.RotateOtherFormats(markupData, -90, (message) => ShowErrorDialog(string.Format(RotateErrorMessage, message)));
                                    await rotatedMarkup.IfSomeAsync(async _ =>
                                    {
                                        await _tempFileManager.DeleteFile(markupFilename);
                                        await _tempFileManager.AddFileFrom(markupFilename, _);
                                    });
                                });

                                // The engine and collection updates are handed to UIInvokeAsync:
                                // the old attachment is moved to deleted, the new file is
                                // registered, the array slot at the current position is replaced
                                // and the image reloaded, and zoom is reset.
                                UIInvokeAsync(async () =>
                                {
                                    WebEngine.MoveAttachmentToDeleted(Attachment.QuestionId, Attachment.AnswerId);
                                    await WebEngine.AddAttachment(rotated.QuestionId, rotated.AnswerId, _tempFileManager.GetTempPath() + "\\" + rotated.LocalFileName, rotated);


                                    FormAttachments[GalleryRequest.Position] = rotated;
                                    Attachment = rotated;
                                    SetCurrentAttachment(GalleryRequest.Position);
                                    EventBus.Publish(new GalleryZoomResetRequested());
                                });
                                Logger.Information($"Attachment changed at gallery: " +
                                           $" RID => {WebEngine.ResponseModel.Model.OfflineId};" +
                                           $" QID => {rotated.QuestionId}; AID => {rotated.AnswerId} Filename => {rotated.FileName}");
                            });
                        });
                    });
                }
                finally
                {
                    EditInProgress = false;
                    WebEngine.SaveSemaphore.Release();
                }
            };
        }

        /// <summary>
        /// Refreshes the flags that depend on History, strokes or overlay. Every method that
        /// changes the history calls it.
        /// </summary>
        private void RaisePropertyChanged()
        {
            OnPropertyChanged(nameof(IsUndoAvailable));
            OnPropertyChanged(nameof(IsRedoAvailable));
            OnPropertyChanged(nameof(IsModified));
            OnPropertyChanged(nameof(IsClearMarkupAvailable));
        }

        /// <summary>
        /// Pushes a snapshot of the whole Strokes collection, so the new stroke must already be in
        /// it when this is called.
        /// </summary>
        public void AddStrokeToHistory(Stroke stroke)
        {
            _history.Add(new VectorMarkupOperation(Strokes.Clone()));
            RaisePropertyChanged();
        }

        public StrokeCollection Strokes
        {
            get
            {
                return _strokes;
            }

            // Undo and redo replace the collection with clones instead of editing it, so this
            // notification is what carries the new instance to bindings.
            set
            {
                _strokes = value;
                OnPropertyChanged(nameof(Strokes));
            }
        }

        /// <summary>
        /// Rebuilds the saved image from the stored original, not from the working copy. The page
        /// transform carries the rotations and flips, and _currentCropRect is then cut from the
        /// transformed result. The wait on SaveSemaphore comes before try, so the finally block
        /// releases only a permit this call holds.
        /// </summary>
        private async Task Save()
        {
            await WebEngine.SaveSemaphore.WaitAsync();
            GC.Collect(2);
            var matrixDiff = _galleryEditPage.GetTransform().GetMatrixDiff();
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                EditInProgress = true;
                FormAttachment modified = Attachment.Copy();
                // The result is saved as a new attachment, marked as new the same way as in
                // DoRotate.
                modified.Id = 0;
                modified.State = AttachmentState.OnlyClient;
                modified.Version = string.Empty;
                modified.LocalFileName = DTOTransformations.GenerateFormAttachmentSignature(modified.Name, modified.QuestionId, modified.AnswerId, modified.Version);
                await (await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, Attachment.ResponseOfflineId, Attachment.LocalFileName)).IfSomeAsync(async (imageData) =>
                {
                    BitmapSource originalImage = ImageUtils.CreateBitmapImageFromBytes(imageData);
                    originalImage = ImageUtils.ConvertTo96Dpi(originalImage);
                    int width = originalImage.PixelWidth;
                    int height = originalImage.PixelHeight;
                    var dpiX = originalImage.DpiX;
                    var dpiY = originalImage.DpiY;
                    BitmapEncoder encoder = null;
                    ImageUtils.GetEncoderByMimeType(Attachment.MimeType).IfSome(e => encoder = e);
                    var transformedImage = ImageUtils.ApplyTransform(originalImage, _galleryEditPage.GetTransform(), encoder);
                    // Cropping is skipped when the rectangle is the all-zero default or covers the
                    // whole working size. Example: with a working size of 1000 by 500, a rectangle
                    // of (0,0,1000,500) saves uncropped, while (100,50,400,300) is cut out.
                    if (_currentCropRect != new Rect()
                            && _currentCropRect != new Rect(0, 0, _realImageWidth, _realImageHeight))
                    {
                        ImageUtils.GetEncoderByMimeType(Attachment.MimeType).IfSome(e => encoder = e);
                        transformedImage = ImageUtils.CropImage(transformedImage, encoder, _currentCropRect);
                    }
                    // If the MIME type cannot be encoded, an error is shown and the steps below do
                    // not run, so nothing is written or swapped.
                    var bufferedImage = ImageUtils.BufferFromImage(transformedImage, modified.MimeType, () => ShowMimeTypeError(modified.MimeType));

                    await bufferedImage.IfSomeAsync(async _ =>
                    {
                        await _tempFileManager.AddFileFrom(modified.LocalFileName, _);
                        BitmapSource originalMarkup = null;
                        // Markup is written only when there is an overlay or ink. If there is ink
                        // and the stored overlay is absent or was cleared, the ink goes onto an
                        // empty bitmap the size of the original. Otherwise the stored overlay file
                        // is the base, and if it yields no data no markup is written.
                        if (EditingMarkup != null || Strokes.Count > 0)
                        {
                            if ((Markup == null || _markupCleared) && Strokes.Count > 0)
                            {
                                originalMarkup = ImageUtils.CreateEmptyBitmap(width, height, dpiX, dpiY);
                            }
                            else
                            {
                                await (await FileUtils.GetFileAsArray(_fileManager, _tempFileManager, Attachment.ResponseOfflineId, "markup_" + Attachment.LocalFileName)).IfSomeAsync((originalMarkupData) =>
                                {
                                    originalMarkup = ImageUtils.CreateBitmapImageFromBytes(originalMarkupData);
                                    originalMarkup = ImageUtils.ConvertTo96Dpi(originalMarkup);
                                });
                            }
                            if (originalMarkup != null)
                            {
                                // The base gets the same page transform as the image, then it is
                                // merged with the ink and the crop rectangle into a PNG. That PNG
                                // replaces any file under the new markup name.
                                originalMarkup = ImageUtils.ApplyTransform(originalMarkup, _galleryEditPage.GetTransform(), new PngBitmapEncoder());
                                var editedMarkup = ImageUtils.MergeMarkup(EditingImage, originalMarkup, Strokes, _galleryEditPage.GetTransform(), _currentCropRect);
                                var editedMarkupBytes =
                                    ImageUtils.BufferFromImage(editedMarkup, "image/png", () => ShowMimeTypeError("image/png"));
                                await editedMarkupBytes.IfSomeAsync(async data =>
                                {
                                    var markupFilename = "markup_" + modified.LocalFileName;
                                    await _tempFileManager.DeleteFile(markupFilename);
                                    await _tempFileManager.AddFileFrom(markupFilename, data);
                                });
                                editedMarkup = null;
                            }
                        }
                        else
                        {
                            // With no overlay and no ink, any markup file under the new name is
                            // removed.
                            await _tempFileManager.DeleteFile("markup_" + modified.LocalFileName);
                        }

                        // The old attachment is moved to deleted and the new one registered before
                        // the local array and Attachment switch to it.
                        WebEngine.MoveAttachmentToDeleted(Attachment.QuestionId, Attachment.AnswerId);
                        await WebEngine.AddAttachment(modified.QuestionId, modified.AnswerId, _tempFileManager.GetTempPath() + "\\" + modified.LocalFileName, modified);


                        FormAttachments[GalleryRequest.Position] = modified;
                        Attachment = modified;
                        // Awaited, so Image holds the saved file before the working copy is cloned
                        // from it.
                        await SetCurrentAttachmentAsync(GalleryRequest.Position);
                        EditingImage = Image.Clone();
                        // EditingMarkup and Strokes still hold their pre-save values here, so this
                        // repeats the earlier test. If markup was saved, the overlay just loaded
                        // becomes the working one; otherwise both are cleared.
                        if (EditingMarkup != null || Strokes.Count > 0)
                        {
                            EditingMarkup = Markup?.Clone();
                        }
                        else
                        {
                            Markup = null;
                            EditingMarkup = null;
                        }

                        // The saved image is the new full frame, so the rectangle covers its whole
                        // size and the session starts over. History, transform, ink and the
                        // cleared flag are reset while edit mode stays on.
                        _currentCropRect = new Rect(0, 0, transformedImage.Width, transformedImage.Height);
                        _isCropRectHorizontal = true;
                        _history.Clear();
                        _galleryEditPage.ResetTransform();
                        Strokes.Clear();
                        _markupCleared = false;
                        RaisePropertyChanged();
                        Logger.Information($"Attachment changed at gallery: " +
                                           $" RID => {WebEngine.ResponseModel.Model.OfflineId};" +
                                           $" QID => {modified.QuestionId}; AID => {modified.AnswerId} Filename => {modified.FileName}");
                    });
                });
            }
            catch (OutOfMemoryException)
            {
                // The cursor and busy flag are cleared before the error dialog opens. The finally
                // block still releases the semaphore.
                Mouse.OverrideCursor = null;
                EditInProgress = false;
                ShowErrorDialog(ImageIsTooBigErrorMessage);
            }
            finally
            {
                WebEngine.SaveSemaphore.Release();
                GC.Collect();
                Mouse.OverrideCursor = null;
                EditInProgress = false;
            }
        }

        private void Crop()
        {
            // A working image of one pixel or less in either direction is left uncropped.
            if (EditingImage.PixelWidth <= 1 || EditingImage.PixelHeight <= 1)
            {
                return;
            }
            // Crop works on the image as displayed. The working image and overlay are encoded with
            // the page transform applied, and the crop control measures its rectangle against that
            // data.
            var originalMatrix = _galleryEditPage.GetTransform().GetMatrixDiff();
            ImageUtils.GetEncoderByMimeType(Attachment.MimeType)
                .IfSome(encoder =>
                {
                    ImageUtils.BufferFromImage(ImageUtils.ApplyTransform(EditingImage, _galleryEditPage.GetTransform(), encoder), Attachment.MimeType, () => ShowMimeTypeError(Attachment.MimeType))
                    .IfSome(data =>
                    {
                        byte[] markupData = null;
                        if (EditingMarkup != null)
                        {
                            ImageUtils.BufferFromImage(ImageUtils.ApplyTransform(EditingMarkup, _galleryEditPage.GetTransform(), new PngBitmapEncoder()), "image/png", () => ShowMimeTypeError("image/png"))
                            .IfSome(a =>
                            {
                                markupData = a;
                            });
                        }
                        var cropRect = _galleryEditPage.GetCropControl().GetCropRect(data);
                        var (croppedImageByteArray, markup) = _galleryEditPage.Crop(cropRect, data, markupData);
                        double x = cropRect.X;
                        double y = cropRect.Y;
                        double width = cropRect.Width;
                        double height = cropRect.Height;
                        // These copies, taken before anything changes, become the before state of
                        // the history record.
                        var previouseImage = EditingImage.Clone();
                        var previouseMarkup = EditingMarkup?.Clone();
                        var strokesToHistory = Strokes.Clone();
                        // Strokes is passed to ImageUtils.CropStrokes with the page's transforms,
                        // the ink canvas size and the orientation flag. The clone above keeps the
                        // pre-crop ink for undo.
                        ImageUtils.CropStrokes(cropRect, _galleryEditPage.transformRotate, _galleryEditPage.GetScaleTransform(), _galleryEditPage.GetRotateTransform(), _galleryEditPage.inkCanvas.ActualWidth, _galleryEditPage.inkCanvas.ActualHeight, Strokes, _isCropRectHorizontal, Logger);
                        var croppedImage = ImageUtils.CreateBitmapImageFromBytes(croppedImageByteArray, true);
                        ImageUtils.GetEncoderByMimeType(Attachment.MimeType)
                            .IfSome(encoder =>
                            {
                                // The matrix is formatted with "." as the decimal separator, so
                                // its text matches the invariant form Transform.Parse reads under
                                // any culture. The overlay is replaced only when the page's crop
                                // returned one.
                                EditingImage = ImageUtils.ApplyTransform(croppedImage, Transform.Parse(originalMatrix
                                  .ToString(new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." })), encoder);
                                markup.IfSome(_ => EditingMarkup = ImageUtils.ApplyTransform(ImageUtils.CreateBitmapImageFromBytes(_, true), Transform.Parse(originalMatrix
                                  .ToString(new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." })), new PngBitmapEncoder()));
                                var initialRect = new Rect(_currentCropRect.X, _currentCropRect.Y, _currentCropRect.Width, _currentCropRect.Height);
                                // Display units are scaled to image units. Example: a working
                                // width of 2000 shown 500 wide gives scaleX 4, so a crop at x 50
                                // with width 100 moves the rectangle's X by 200 and sets its width
                                // and the working width to 400. X and Y add to the old offset
                                // because the new region lies inside the previous one.
                                var scaleX = _realImageWidth / _galleryEditPage.image.ActualWidth;
                                var scaleY = _realImageHeight / _galleryEditPage.image.ActualHeight;
                                _currentCropRect.X += x * scaleX;
                                _currentCropRect.Y += y * scaleY;
                                _currentCropRect.Width = width * scaleX;
                                _currentCropRect.Height = height * scaleY;
                                _realImageWidth = width * scaleX;
                                _realImageHeight = height * scaleY;
                                // The record holds the cropped image, overlay and ink as its after
                                // state, and the earlier copies and rectangle as its before state.
                                _history.Add(new CropOperation(
                                    EditingImage,
                                    EditingMarkup,
                                    initialRect,
                                    Strokes.Clone(),
                                    previouseImage,
                                    previouseMarkup,
                                    _currentCropRect,
                                    strokesToHistory
                                ));
                                RaisePropertyChanged();
                            });
                    });
                });
        }
        private void ShowMimeTypeError(string mimeType)
        {
            // The log gets the exact MIME type, while the user sees a fixed message.
            Logger.Error($"Unsupported image MimeType: {mimeType}");
            ShowErrorDialog("Unsupported image format");
        }
    }
}
