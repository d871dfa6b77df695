namespace Telreria.TechClient
{
    /// <summary>
    /// The answer given in an AskQuestion dialog; NotAnswered when it was closed without a button.
    /// </summary>
    public enum QuestionResult
    {
        NotAnswered,
        Yes,
        No,
        OK,
        Cancel,
        Skip,
        Later
    }

    /// <summary>
    /// The buttons an AskQuestion dialog offers.
    /// </summary>
    public enum AskQuestionButton
    {
        YesNoCancel,
        OKCancel,
        YesNo,
        YesNoSkipLater
    }
}
