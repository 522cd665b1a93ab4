/*
 * Appends colour-coded lines to a RichTextBox. TextStyleManager records the box's starting
 * selection colours and font as Default, then builds five bold highlight styles from that font.
 * rtbAdd puts an empty selection at the end of the text, applies a style to it, appends text,
 * optionally adds a line break, then scrolls and repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// application text display style manager

namespace ManagerTextStyle
{
    /// <summary>
    /// Holds three values set once by the constructor and never changed afterwards.
    /// </summary>
    public class TextStyle
    {
        
        // Gets the selection back color applied by this style.
        public Color SelectionBackColor {get;}
        // Gets the selection color applied by this style.
        public Color SelectionColor {get;}
        public Font Font {get;}
        
        // when create rtb text style could only choose background color, font color and font
        public TextStyle(Color selBackColor, Color selColor, Font font)
        {
            SelectionBackColor = selBackColor;
            SelectionColor = selColor;
            Font = font;
        }
    }

    public class TextStyleManager
    {
        public TextStyle Default {get;}
        public TextStyle Success {get;}
        public TextStyle Error {get;}
        public TextStyle Warning {get;}
        public TextStyle Info {get;}
        public TextStyle Todo {get;}

        public TextStyleManager(RichTextBox initFrom)
        {
            // Default must be created first because every other style copies its font. It is
            // captured once, so later changes to the box's font are not picked up.
            Default =  new TextStyle(initFrom.SelectionBackColor, initFrom.SelectionColor, initFrom.Font);
            // This Font constructor keeps the family and size and only sets bold.
            Success = new TextStyle(Color.Lime, Color.Black, new Font(Default.Font, FontStyle.Bold));
            Error =   new TextStyle(Color.OrangeRed, Color.Yellow, new Font(Default.Font, FontStyle.Bold));
            Warning = new TextStyle(Color.Yellow, Color.Black, new Font(Default.Font, FontStyle.Bold));
            Info  =   new TextStyle(Color.DodgerBlue, Color.White, new Font(Default.Font, FontStyle.Bold));
            Todo  =   new TextStyle(Color.Violet, Color.Black, new Font(Default.Font, FontStyle.Bold));
        }

        public void Apply(RichTextBox rtb, TextStyle style)
        {
            rtb.SelectionBackColor = style.SelectionBackColor;
            rtb.SelectionColor = style.SelectionColor;
            rtb.SelectionFont = style.Font;
        }

        public void rtbAdd(RichTextBox rtb, string text_, TextStyle style, bool newline=true)
        {

            // An empty selection at the end makes the appended text take the selection formatting
            // set below, whatever the user had selected.
            rtb.Select(rtb.TextLength, 0);
            Apply(rtb, Default);
            Apply(rtb, style);
            
            rtb.AppendText( text_ );
            
            // With newline false, the next call continues on the same line.
            if(newline)
            {
                rtb.AppendText(Environment.NewLine);
            }
            
            // Keeps the newly appended text in view and repaints at once.
            rtb.ScrollToCaret();
            rtb.Refresh();
            
        }

    }


}
