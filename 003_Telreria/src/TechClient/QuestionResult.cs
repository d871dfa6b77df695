/*
 * Four nullable answer flags and an Answered flag that starts false.
 */
namespace Telreria.TechClient
{
    public class QuestionResult
    {
        public bool? Yes;
        public bool? No;
        public bool? Ok;
        public bool? Cancel;

        public bool Answered = false;
    }
}
