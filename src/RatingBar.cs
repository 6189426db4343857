/*
 * Shows a row of tappable star images and writes the chosen rating into a given Entry. The
 * constructor creates one image per star, gives each a tap recognizer carrying its 1-based
 * position, and draws the initial value. A tap stores that position, copies it into the Entry as
 * text and redraws the stars.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Windows.Input;

namespace TelroRel
{
    public class RatingBar : ContentView
    {
        static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(RatingBar), null, BindingMode.OneWay);
        Image[] stars;
        Entry hiddenField;
        public RatingBar(int sterne, Entry field, int value)
        {
            HorizontalStackLayout layout = new HorizontalStackLayout() { BackgroundColor = Colors.White };
            hiddenField = field;
            stars = new Image[sterne];
            for (int i = 0; i < sterne; i++)
            {
                Image star = new Image() { WidthRequest = 25, HeightRequest = 25 };
                star.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = ItemTappedCommand,
                    CommandParameter = i + 1
                });
                layout.Children.Add(star);
                stars[i] = star;
            }
            fillStar(value);
            Content = layout;
        }
        /// <summary>
        /// Star i is filled when wert exceeds i. With wert 3 on five stars, indices 0 to 2 are
        /// filled and 3 and 4 stay empty; 0 leaves all stars empty.
        /// </summary>
        void fillStar(int wert)
        {
            for (int i = 0; i < stars.Length; i++)
                stars[i].Source = wert > i ? "star_fill.png" : "star_empty.png";
        }
        ICommand ItemTappedCommand =>
            new Command((obj) =>
            {
                CommandParameter = obj;
                hiddenField.Text = CommandParameter.ToString();
                // The cast works because the parameter is the boxed int set on the recognizer.
                fillStar((int)CommandParameter);
            });
        object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }
    }
}
