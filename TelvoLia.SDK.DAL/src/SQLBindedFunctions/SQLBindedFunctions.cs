/*
 * Lets SQL on a connection format values as text through two scalar SQLite functions. BindFunction
 * takes each function's name, argument count and type from its SQLiteFunction attribute and throws
 * when the class lacks one. Both functions return an empty string for NULL.
 */
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace TelvoLia.SDK.DAL.SQLBindedFunctions;

public static class Extensions
{
    public static void BindFunction(this SQLiteConnection connection, SQLiteFunction function)
    {
        var attribute = function.GetType().GetCustomAttribute<SQLiteFunctionAttribute>() ?? throw new InvalidOperationException("SQLiteFunction doesn't have SQLiteFunctionAttribute");
        
        connection.BindFunction(attribute, function);
    }
}

[SQLiteFunction(Name = "WAFORMATDECIMAL", Arguments = 6, FuncType = FunctionType.Scalar)]
public class WaFormatDecimalSQLiteFunction : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        if (args[0] == DBNull.Value)
        {
            return string.Empty; 
        }

        var parameter = Convert.ToDecimal(args[0]);
        var groupSeparator = args[1].ToString();
        var decimalSeparator = args[2].ToString();
        var decimals = Convert.ToInt32(args[3]);
        var prefix = args[4].ToString();
        var suffix = args[5].ToString();
        // The en-US culture is only a base; its group and decimal separators are replaced by the
        // arguments.
        var format = CultureInfo.CreateSpecificCulture("en-US");
        
        format.NumberFormat.NumberGroupSeparator = groupSeparator;
        format.NumberFormat.NumberDecimalSeparator = decimalSeparator;

        var decimalsFormat = new StringBuilder();
        // One zero per decimal place; e.g. 1234.5 with group " ", decimal ",", 2 decimals, prefix
        // "$" and empty suffix gives format "#,0.00" and the text "$1 234,50".
        for (var i = 0; i < decimals; i++)
        {
            decimalsFormat.Append("0");
        }
        
        return prefix + parameter.ToString($"#,0.{decimalsFormat}", format) + suffix;
    }
}

[SQLiteFunction(Name = "WAFORMATVALUE", Arguments = 1, FuncType = FunctionType.Scalar)]
public class WaFormatValueSQLiteFunction : SQLiteFunction
{
    public override object Invoke(object[] args)
    {
        if (args[0] == DBNull.Value)
        {
            return string.Empty; 
        }

        return args[0].ToString();
    }
}
