/*
 * Shows a modal question dialog and turns the button the user picks into a QuestionResult. Ask
 * builds the window, shows it with ShowDialog and returns Result. The command handlers set Result
 * and then close the window through DialogResult. The constructor enables buttons from the
 * AskQuestionButton value, creates one SimpleCommand per button and picks the text brush before
 * loading the XAML. AskYesNo reduces Ask to a single yes-or-no answer.
 */
using Microsoft.Win32;
using Telreria.Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for AskQuestion.xaml
    /// </summary>
    public partial class AskQuestion : Window
    {
        /// <summary>
        /// Read once, when the class is first used, from the application's main window. The
        /// constructor uses its IsThemeDark flag only when no foreground brush can be taken from
        /// the resources.
        /// </summary>
        private static readonly Telreria.TechClient.MainWindow MainWindow = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Each command is created in the constructor around one of the handlers at the end of the
        /// class. Every handler stores its QuestionResult first and then sets DialogResult, which
        /// closes the modal window.
        /// </summary>
        public SimpleCommand YesClick { get; set; }
        public SimpleCommand OkClick { get; set; }
        public SimpleCommand NoClick { get; set; }
        public SimpleCommand SkipClick { get; set; }
        public SimpleCommand LaterClick { get; set; }
        public SimpleCommand CancelClick { get; set; }

        public static readonly string DefaultTitle = "Please confirm.";

        public static readonly string DefaultQuestion = "Yes or No?";

        public static readonly DependencyProperty TextColorProperty = DependencyProperty.Register(nameof(TextColor), typeof(Brush), typeof(AskQuestion));
        public Brush TextColor
        {
            set { SetValue(TextColorProperty, value); }
            get => (Brush)GetValue(TextColorProperty);
        }

        public static readonly DependencyProperty IsWarningProperty = DependencyProperty.Register(nameof(IsWarning), typeof(bool), typeof(AskQuestion), new PropertyMetadata(false));
        public bool IsWarning
        {
            set { SetValue(IsWarningProperty, value); }
            get => (bool)GetValue(IsWarningProperty);
        }
        
        public static readonly DependencyProperty QuestionTitleProperty = DependencyProperty.Register(nameof(QuestionTitle), typeof(string), typeof(AskQuestion), new PropertyMetadata(DefaultTitle));
        public string QuestionTitle
        {
            set { SetValue(QuestionTitleProperty, value); }
            get => (string)GetValue(QuestionTitleProperty);
        }

        public static readonly DependencyProperty QuestionProperty = DependencyProperty.Register(nameof(Question), typeof(string), typeof(AskQuestion), new PropertyMetadata(DefaultQuestion));
        public string Question
        {
            set { SetValue(QuestionProperty, value); }
            get => (string)GetValue(QuestionProperty);
        }

        /// <summary>
        /// Stays at its default value until a command handler runs. A window closed without
        /// pressing a button therefore reports that default through Ask whenever ShowDialog still
        /// returns a value.
        /// </summary>
        public QuestionResult Result { get; private set; }
        /// <summary>
        /// The constructor overwrites all six flags before InitializeComponent, so these initial
        /// values do not reach the dialog.
        /// </summary>
        public bool CanOk { get; private set; } = true;
        public bool CanYes { get; private set; } = true;
        public bool CanNo { get; private set; } = true;
        public bool CanCancel { get; private set; } = true;
        public bool CanLater { get; private set; } = false;
        public bool CanSkip { get; private set; } = false;

        /// <summary>
        /// Only a ShowDialog result with no value maps to NotAnswered. Cancel sets DialogResult to
        /// false, which is still a value, so Ask returns Result, here Cancel, not NotAnswered.
        /// </summary>
        public static QuestionResult Ask(string question, bool isWarning = false, AskQuestionButton buttons = AskQuestionButton.YesNoCancel, string title = null)
        {
            var askQuestion = new AskQuestion(question, isWarning, buttons, title);
            var ok = askQuestion.ShowDialog();
            if (!ok.HasValue) { return QuestionResult.NotAnswered; }
            return askQuestion.Result;
        }
        /// <summary>
        /// Returns true only for Yes. No, NotAnswered and any other result all give false, so a
        /// refusal and a dismissed dialog look the same to the caller.
        /// </summary>
        public static bool AskYesNo(string question, bool isWarning = false, string title = null)
        {
            var result = Ask(question, isWarning, AskQuestionButton.YesNo, title);
            return result == QuestionResult.Yes;
        }
        public AskQuestion(string question, bool isWarning = false, AskQuestionButton buttons = AskQuestionButton.YesNoCancel, string title = null)
        {
            QuestionTitle = title ?? DefaultTitle;
            Question = question;

            // Worked example: YesNoSkipLater enables Yes, No, Later and Skip and disables OK and
            // Cancel. YesNoCancel enables OK, Yes, No and Cancel. OKCancel enables only OK and
            // Cancel, and a value matching none of the four leaves every flag false.
            CanOk = buttons == AskQuestionButton.YesNoCancel || buttons == AskQuestionButton.OKCancel;
            CanYes = buttons == AskQuestionButton.YesNoCancel || buttons == AskQuestionButton.YesNo || buttons == AskQuestionButton.YesNoSkipLater;
            CanNo = buttons == AskQuestionButton.YesNoCancel || buttons == AskQuestionButton.YesNo || buttons == AskQuestionButton.YesNoSkipLater;
            CanCancel = buttons == AskQuestionButton.OKCancel || buttons == AskQuestionButton.YesNoCancel;
            CanLater = buttons == AskQuestionButton.YesNoSkipLater;
            CanSkip = buttons == AskQuestionButton.YesNoSkipLater;

            YesClick = new SimpleCommand(YesClicked);
            OkClick = new SimpleCommand(OkClicked);
            NoClick = new SimpleCommand(NoClicked);
            SkipClick = new SimpleCommand(SkipClicked);
            LaterClick = new SimpleCommand(LaterClicked);
            CancelClick = new SimpleCommand(CancelClicked);

            // Warning text is red. Otherwise the brush comes from the application resource, with a
            // fallback of black on a dark theme and white otherwise. The fallback is used when the
            // resource is missing, is not a SolidColorBrush, or the lookup throws.
            if (isWarning)
            {
                TextColor = System.Drawing.Color.Red.ToBrush();
            }
            else
            {
                try
                {
                    var res = Application.Current.Resources["MainContentControl.Default.Foreground"] as System.Windows.Media.SolidColorBrush;
                    if (res != null)
                    {
                        TextColor = res;
                    }
                    else
                    {
                        TextColor = MainWindow.IsThemeDark ? System.Drawing.Color.Black.ToBrush() : System.Drawing.Color.White.ToBrush();
                    }
                }
                catch (Exception)
                {
                    TextColor = MainWindow.IsThemeDark ? System.Drawing.Color.Black.ToBrush() : System.Drawing.Color.White.ToBrush();
                }
            }
            // Runs after the properties, commands and brush are set, so the XAML sees their final
            // values when it loads.
            InitializeComponent();
            Icon = (Application.Current as App).IconImage;
        }

        private void YesClicked(object sender)
        {
            Result = QuestionResult.Yes;
            this.DialogResult = true;
        }
        private void OkClicked(object sender)
        {
            Result = QuestionResult.OK;
            this.DialogResult = true;
        }
        private void NoClicked(object sender)
        {
            Result = QuestionResult.No;
            this.DialogResult = true;
        }
        private void SkipClicked(object sender)
        {
            Result = QuestionResult.Skip;
            this.DialogResult = true;
        }
        private void LaterClicked(object sender)
        {
            Result = QuestionResult.Later;
            this.DialogResult = true;
        }
        /// <summary>
        /// Only Cancel sets DialogResult to false; every other button accepts the dialog with true.
        /// </summary>
        private void CancelClicked(object sender)
        {
            Result = QuestionResult.Cancel;
            this.DialogResult = false;
        }
    }
}
