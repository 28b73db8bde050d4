/*
 * Runs a C# script string through Roslyn scripting with a price and RSI value as globals,
 * returning the script's string result or an error message instead of throwing.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using LanbeVik.Shared;

/// <summary>
/// 腳本評估時提供的數據結構，目前包含價格及指標數據
/// </summary>
public class ScriptGlobals
{
    /// <summary>
    /// Scripts read these as bare identifiers, e.g. Price &gt; 100.
    /// </summary>
    public double Price { get; set; }
    public double RSI { get; set; }
}

/// <summary>
/// C# 腳本服務
/// </summary>
public class CSharpScriptService
{
    /// <summary>
    /// 異步評估 C# 腳本代碼並回傳結果字串
    /// </summary>
    public static async Task<string> EvaluateAsync(string code, ScriptGlobals globals)
    {
        LogTool.LogMethodEntry();
        try
        {
            var options = ScriptOptions.Default
                .WithImports("System", "System.Math")
                .WithReferences(typeof(object).Assembly);
            // The script's last expression must yield a string, e.g. RSI < 30 ? "buy" : "hold".
            return await CSharpScript.EvaluateAsync<string>(code, options, globals);
        }
        catch (Exception ex)
        {
            // Compile and runtime errors both come back as text.
            return $"⚠ 錯誤: {ex.Message}";
        }
    }
}
