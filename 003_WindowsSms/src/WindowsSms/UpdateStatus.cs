/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
namespace WindowsSms
{
    delegate void UpdateStatus();

    
}
