using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZalroRia.Wizard
{
    /// <summary>
    /// WizardProgressBar provides a visual step indicator for wizard-style dialogs,
    /// displaying numbered circles to indicate current and completed steps.
    /// </summary>
    /// <remarks>
    /// This control renders a row of circular step markers with numbers:
    /// <list type="bullet">
    /// <item><description>Completed steps: Yellow/gold outlined circles</description></item>
    /// <item><description>Current and future steps: Gray outlined circles</description></item>
    /// </list>
    /// Usage pattern:
    /// <code>
    /// // Set total steps first
    /// wizardProgressBar.TotalProgressBarSteps = 4;
    /// 
    /// // Update progress as user navigates
    /// wizardProgressBar.UpdateProgress(currentStep);
    /// </code>
    /// </remarks>
    public partial class WizardProgressBar : UserControl
    {
        private int _totalProgressBarSteps;

        public int TotalProgressBarSteps
        {
            get => _totalProgressBarSteps;
            set
            {
                // Setting the total always discards and rebuilds all markers, so any highlighting
                // applied earlier is lost until UpdateProgress runs again.
                _totalProgressBarSteps = value;
                GenerateDots();
            }
        }
        public WizardProgressBar()
        {
            InitializeComponent();
        }

        private void GenerateDots()
        {
            StepsWrapPanel.Children.Clear();

            for (int i = 0; i < TotalProgressBarSteps; i++)
            {
                // Strokes start transparent, so markers show only their numbers until
                // UpdateProgress colors them. The 30 px side margins leave 60 px between adjacent
                // circles.
                var dot = new Ellipse
                {
                    Width = 30,
                    Height = 30,
                    Stroke = Brushes.Transparent,
                    StrokeThickness = 2,
                    Fill = Brushes.Transparent,
                    Margin = new Thickness(30, 0, 30, 0)
                };

                var stepNumber = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 15,
                };

                var grid = new Grid();
                grid.Children.Add(dot);
                // The ellipse must be child 0 because UpdateProgress reads the circle by that
                // index.
                grid.Children.Add(stepNumber); // Add the number on top

                StepsWrapPanel.Children.Add(grid);
            }
        }

        /// <summary>
        /// currentStep is the number of completed steps. Indices below it get the gold stroke, so
        /// with 4 steps and currentStep 2, steps 1 and 2 are gold and steps 3 and 4 are gray. A
        /// value of 0 or less leaves every step gray.
        /// </summary>
        public void UpdateProgress(int currentStep)
        {
            for (int i = 0; i < StepsWrapPanel.Children.Count; i++)
            {
                var grid = StepsWrapPanel.Children[i] as Grid;
                var dot = grid.Children[0] as Ellipse; // Access the Ellipse in the grid

                if (i < currentStep)
                {
                    // Stroked ellipse
                    dot.Fill = Brushes.Transparent;
                    dot.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e0a101"));
                }
                else
                {
                    dot.Fill = Brushes.Transparent;
                    dot.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D1D1"));
                }
            }
        }
    }
}
