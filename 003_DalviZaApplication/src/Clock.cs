
namespace DalviZa.Application;

/// <summary>
/// 全局日期访问器,让「今天」在测试中可以"钉住",而不影响业务代码的写法。
///
/// 背景:截止日期相关的计算以 today 为查询基点。测试需要固定 today 才能写出
/// 确定的断言;生产环境用系统时钟。这里用一个可注入的 lambda 模式——默认指向
/// DateOnly.FromDateTime(DateTime.Today)。
///
/// 仅在 ViewModel 边界使用,核心 Domain 仍然要求显式传入 DateOnly。
/// </summary>
public static class Clock
{
    /// <summary>
    /// 初始为系统今日。生产代码不修改它;测试可通过 Pin 钉到固定日期。
    /// </summary>
    public static Func<DateOnly> Today = () => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>把"今天"钉到指定日期。供测试使用,测试结束后请调用 Unpin 还原。</summary>
    public static void Pin(DateOnly date) => Today = () => date;

    /// <summary>还原为系统时钟。</summary>
    public static void Unpin() => Today = () => DateOnly.FromDateTime(DateTime.Today);
}
