/*
 * Equality and greater-than tests between a bound value and an int parameter. Enums and int, long
 * or double values are compared numerically, so the parameter must be a boxed int or the cast
 * throws. Other values are compared as text for equality, so "3" equals 3, and they are never
 * greater.
 */
using ObroLio.Resources.Models;
using System;
using System.Windows;


namespace ObroLio.Resources.Helper
{
    public static class CountConverterHelper
    {
        public static bool EqualConvert(object value, object parameter)
        {
            if (value?.GetType().BaseType == typeof(Enum))
                return (int)value == (int)parameter;
            else
            {
                if (value is int i)
                    return i == (int)parameter;
                else if (value is long l)
                    return l == (int)parameter;
                else if (value is double d)
                    return d == (int)parameter;
                else
                    return $"{value}".Equals($"{parameter}");
            }
        }
        public static bool GreaterConvert(object value, object parameter)
        {
            if (value?.GetType().BaseType == typeof(Enum))
                return (int)value > (int)parameter;
            else
            {
                if (value is int i)
                    return i > (int)parameter;
                else if (value is long l)
                    return l > (int)parameter;
                else if (value is double d)
                    return d > (int)parameter;
                else
                    return false;
            }
        }
    }
}
