/*
 * Application class for the TAG08 configuration program, with no members of its own.
 */
namespace TAG08.Configure
{
    using System.Windows;

    public class App : Application
    {
    }
}
