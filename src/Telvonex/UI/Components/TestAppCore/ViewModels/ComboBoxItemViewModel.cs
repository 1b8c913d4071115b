/*
 * Holds a name, model and brand set once in the constructor; ToString yields the name, which a
 * combo box shows by default.
 */
namespace Telvonex.UI.Components.TestAppCore.ViewModels
{
    class ComboBoxItemViewModel
    {
        public ComboBoxItemViewModel(string name, string model, string brand)
        {
            this.Name = name;
            this.Model = model;
            this.Brand = brand;
        }

        public string Name { get; }

        public string Model { get; }

        public string Brand { get; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
