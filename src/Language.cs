/*
 * Declares the display-language setting and the contract for controls that reset their text.
 */
using System;
using System.Windows.Forms;

namespace BmcKit
{
    // 界面显示语言。System 表示跟随操作系统。
    public enum LanguageMode { System = 0, Chinese = 1, English = 2 }

    // 切换语言时重新设置界面文字。
    internal interface IRetext
    {
        void Retext(Func<string, string> text);
    }
}
