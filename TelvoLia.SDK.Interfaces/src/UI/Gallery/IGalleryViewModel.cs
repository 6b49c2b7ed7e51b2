/*
 * Gallery window over a request's form attachments, for viewing and marking up the current picture
 * with crop, rotate, flip and zoom. Picture and markup each come as a displayed and an editing
 * bitmap, and edit, crop and zoom flags plus undo and redo availability tell the view which
 * commands to enable.
 */
namespace TelvoLia.SDK.Interfaces.UI.Gallery;
public interface IGalleryViewModel : IViewModelBase
{
    GalleryRequestDTO GalleryRequest { get; }
    FormAttachment[] FormAttachments { get; }
    /// <summary>
    /// Settable, so the hosting WPF window can be assigned to the view model.
    /// </summary>
    System.Windows.Window View { get; set; }
    bool IsEditable { get; set; }
    FormAttachment Attachment { get; set; }
    /// <summary>
    /// Image and EditingImage, like Markup and EditingMarkup, are separate settable pairs, so the
    /// shown picture and the one being edited can differ while an edit is in progress.
    /// </summary>
    BitmapImage Image { get; set; }
    BitmapImage EditingImage { get; set; }
    BitmapImage Markup { get; set; }
    BitmapImage EditingMarkup { get; set; }
    string QuestionLabel { get; set; }
    string AnswerLabel { get; set; }
    bool EditInProgress { get; set; }
    string WindowTitle { get; }
    bool IsEditMode { get; set; }
    bool IsModified { get; }
    SolidColorBrush SelectedColor { get; }
    GalleryTextStyles TextStyle { get; }
    DrawingAttributes DrawingAttributes { get; }
    bool IsCropMode { get; set; }
    bool IsUndoAvailable { get; }
    bool IsRedoAvailable { get; }
    double SelectedThickness { get; set; }
    string FooterText { get; }
    bool NavigationLeftEnabled { get; }
    bool NavigationRightEnabled { get; }

    /// <summary>
    /// Receives each drawn stroke; IsUndoAvailable and IsRedoAvailable are the flags the view reads
    /// for UndoCommand and RedoCommand.
    /// </summary>
    void AddStrokeToHistory(Stroke stroke);

    StrokeCollection Strokes { get; set; }

    bool IsZoomResetEnable { get; set; }
    bool IsZoomInEnable { get; set; }
    bool IsZoomOutEnable { get; set; }

    ICommand CloseWindowCommand { get; }
    ICommand EditCommand { get; }
    ICommand DownloadCommand { get; }
    ICommand RotateCommand { get; }
    ICommand RotateWithoutSaveCommand { get; }
    ICommand CropCommand { get; }
    ICommand NavigateLeftCommand { get; }
    ICommand NavigateRightCommand { get; }
    ICommand SelectedColorCommand { get; }
    ICommand TextStyleCommand { get; }
    ICommand SelectedThicknessCommand { get; }
    ICommand UndoCommand { get; }
    ICommand RedoCommand { get; }
    ICommand ClearMarkupCommand { get; }
    ICommand FlipHorizontalCommand { get; }
    ICommand FlipVerticalCommand { get; }
    ICommand BackCommand { get; }
    ICommand ViewBackCommand { get; }
    ICommand SaveCommand { get; }
    ICommand ResetAllCommand { get; }
    ICommand CancelCommand { get; }
    ICommand ZoomInCommand { get; }
    ICommand ZoomOutCommand { get; }
    ICommand ZoomResetCommand { get; }
}
