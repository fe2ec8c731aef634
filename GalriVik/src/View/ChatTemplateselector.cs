/*
 * Picks one of six chat templates, supplied from outside through Template1 to Template6, for each
 * DmChatTransferItem shown in the chat. SelectTemplate sorts an item by whether it is text,
 * whether that text looks like a link by two regular expressions, and its transfer direction. Sent
 * items get the odd-numbered templates, received items the even-numbered ones, and Template1 is
 * the fallback for every other case.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
namespace GalriVik.View
{
    public class ChatTemplateselector : DataTemplateSelector
    {
        /// <summary>
        /// Each TemplateN property only stores and returns its field, so an unset one stays null
        /// and SelectTemplate returns null for the case that maps to it.
        /// </summary>
        private DataTemplate templates1;
        public DataTemplate Template1
        {
            set { templates1 = value; }
            get { return templates1; }
        }

        private DataTemplate templates2;
        public DataTemplate Template2
        {
            set { templates2 = value; }
            get { return templates2; }
        }

        private DataTemplate templates3;
        public DataTemplate Template3
        {
            set { templates3 = value; }
            get { return templates3; }
        }

        private DataTemplate templates4;
        public DataTemplate Template4
        {
            set { templates4 = value; }
            get { return templates4; }
        }

        private DataTemplate templates5;
        public DataTemplate Template5
        {
            set { templates5 = value; }
            get { return templates5; }
        }

        private DataTemplate templates6;
        public DataTemplate Template6
        {
            set { templates6 = value; }
            get { return templates6; }
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The cast assumes every item given to this selector is a DmChatTransferItem; any
            // other type throws InvalidCastException here.
            ZapyaUtilities.DmChatTransferItem chatItem = (ZapyaUtilities.DmChatTransferItem)item;
            if (chatItem.Content != null)
            {
                string strUrlRegex = @"(^(http|https|ftp):(\/\/|\\\\)" +
                 @"((\w)+[.]){1,}(net|com|cn|org|cc|tv|[0-9]{1,3})" +
                 @"(((\/[\~]*|\\[\~]*)(\w)+)|[.](\w)+)*" +
                 @"(((([?](\w)+){1}[=]*))*((\w)+){1}" +
                 @"([\&](\w)+[\=](\w)+)*)*)";

                Match match1 = Regex.Match(chatItem.Content,
                       strUrlRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // Anchored at both ends, so only text that is a link as a whole matches; the
                // query part is atomic, so a miss at the end does not retry every split of a word.
                string strUrlRegex2 = @"(^((\w)+[.]){1,})" +
                 @"((net|com|cn|org|cc|tv|[0-9]{1,3})" +
                 @"(((\/[\~]*|\\[\~]*)(\w)+)|[.](\w)+)*" +
                 @"(?>(((([?](\w)+){1}[=]*))*((\w)+){1}" +
                 @"([\&](\w)+[\=](\w)+)*)*))$";

                Match match2 = Regex.Match(chatItem.Content,
                       strUrlRegex2, RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // Both patterns are evaluated before Type is checked, even though only text items
                // use the results.
                if (chatItem.Type == ZapyaUtilities.DmChatTransferItem.TypeText)
                {
                    // A match from either pattern makes the text a link, so plain text uses
                    // templates 1 and 2 and links use 3 and 4.
                    if (!match1.Success && !match2.Success)
                    {
                        if (chatItem.Direction == ZapyaUtilities.TransferDirection.DIRECTION_SEND)
                            return Template1;
                        if (chatItem.Direction == ZapyaUtilities.TransferDirection.DIRECTION_RECEIVE)
                            return Template2;
                        // Text whose direction is neither send nor receive is shown like sent
                        // text.
                        return Template1;
                    }
                    else
                    {
                        if (chatItem.Direction == ZapyaUtilities.TransferDirection.DIRECTION_SEND)
                            return Template3;
                        if (chatItem.Direction == ZapyaUtilities.TransferDirection.DIRECTION_RECEIVE)
                            return Template4;
                        return Template3;
                    }
                }
                else
                {
                    // Non-text items ignore both match results and are chosen by direction alone.
                    if (chatItem.Direction == ZapyaUtilities.TransferDirection.DIRECTION_SEND)
                        return Template5;
                    if (chatItem.Direction == ZapyaUtilities.TransferDirection.DIRECTION_RECEIVE)
                        return Template6;
                }
            }
            // Reached when Content is null, or when a non-text item has neither send nor receive
            // direction.
            return Template1;
        }

    }
}
