using System.Windows;

namespace KSM_Practice_Chart_Maker
{
    /// <summary>
    /// やりこみ用KSHファイル保存ツール
    /// </summary>
    public partial class App : Application
    {
    }
}
