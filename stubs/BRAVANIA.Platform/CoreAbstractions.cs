// Stand-in for the BRAVANIA platform's logging service (BRAVANIA.Core.Abstractions).
namespace BRAVANIA.Core.Abstractions;

/// <summary>平台日志服务。</summary>
public interface ILogService
{
    void Info(string message);
}

/// <summary>把日志写到控制台，供示例宿主使用。</summary>
public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine("[INFO] " + message);
}
