/*
 * Three-level logging contract; each method takes a composite format and its arguments.
 */
namespace FilrLog
{
    public interface IFilrLog
    {
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
    }
}
