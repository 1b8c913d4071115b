/*
 * Holds an optional power budget that stays null until SetBudget is called.
 */
namespace ZalroRia.SwitchUtils
{
    public class PowerBudgetProvider
    {
        private int? _budget;
        public int? Budget => _budget;
        public void SetBudget(int value) => _budget = value;
    }
}
