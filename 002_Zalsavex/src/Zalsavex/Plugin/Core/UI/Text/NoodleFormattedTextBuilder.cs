using System;
using System.Collections.Generic;
using Almetia.Core.Serialization.Json;

namespace Zalsavex.Plugin.Core.Text
{
    /// <summary>
    /// Only support a limited set of tags: div, br, span, sub, sup.
    ///
    /// Use properties to specify styling for it.
    ///
    /// Also only support datetime.  Here is the example of what you get
    /// if you call ToString method:
    ///
    /// "<![CDATA[[{"entityType":"TimeAgo","content":"2020-05-12T18:20:48.830","properties":null}]]]]>"
    ///
    /// TimeAgo is the supported time markup.
    /// </summary>

    public sealed class NoodleFormattedTextBuilder
    {
        /// <summary>
        /// Exposes the live list, so callers that add to it change what ToString serializes.
        /// </summary>
        public List<TextEntity> Entities => textEntities;

        private readonly List<TextEntity> textEntities = new List<TextEntity>();

        /// <summary>
        /// Nested builders write into the parent's child list, so content added through them
        /// appears inside the wrapper.
        /// </summary>
        private NoodleFormattedTextBuilder(List<TextEntity> entities)
        {
            textEntities = entities;
        }

        public NoodleFormattedTextBuilder() { }

        public override string ToString()
        {
            // The whole entity tree is serialized as JSON; an empty builder yields an empty array.
            return AlmetiaJsonSerializer.Serialize(textEntities);
        }
        public void AddEntity(TextEntityType textEntityType, string content = null, ITextEntityProps properties = null)
        {
            textEntities.Add(new TextEntity()
            {
                Type = textEntityType,
                Content = content,
                Properties = properties
            });
        }

        public NoodleFormattedTextBuilder AddEntityWrapper(TextEntityType textEntityType, ITextEntityProps properties = null)
        {
            var item = new TextEntity()
            {
                Type = textEntityType,
                Entities = new List<TextEntity>(),
                Properties = properties
            };
            textEntities.Add(item);
            // The returned builder adds children to the wrapper; the current builder keeps adding
            // siblings after it.
            return new NoodleFormattedTextBuilder(item.Entities);
        }


        /// <summary>
        /// Use div, p are the same. p is more semantical
        /// </summary>
        /// <param name="content"></param>
        /// <param name="style"></param>
        public void AddDiv(string content, StyleProps style = null)
        {
            AddEntity(TextEntityType.Div, content, style);
        }

        public NoodleFormattedTextBuilder AddDiv(StyleProps style = null)
        {
            return AddEntityWrapper(TextEntityType.Div, style);
        }

        /// <summary>
        /// A count of zero or less adds nothing; both branches add count line breaks.
        /// </summary>
        public void AddLineBreak(int count = 1)
        {
            if (count == 1)
            {
                AddEntity(TextEntityType.LineBreak);
            }
            else
            {
                for (var i = 0; i < count; i++)
                {
                    AddEntity(TextEntityType.LineBreak);
                }
            }
        }

        public void AddTimeAgo(DateTime dateTime)
        {
            // Round-trip-style format with milliseconds and offset, for example
            // 2020-05-12T18:20:48.830 with K empty for unspecified kind.
            AddEntity(TextEntityType.TimeAgo, dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffK"));
        }
        public void AddSpan(string content, StyleProps style = null)
        {
            AddEntity(TextEntityType.Span, content, style);
        }

        public NoodleFormattedTextBuilder AddSpan(StyleProps style = null)
        {
            return AddEntityWrapper(TextEntityType.Span, style);
        }

        public void AddSub(string content, StyleProps style = null)
        {
            AddEntity(TextEntityType.Sub, content, style);
        }

        /// <summary>
        /// This overload creates a Sub wrapper.
        /// </summary>
        public NoodleFormattedTextBuilder AddSub(StyleProps style = null)
        {
            return AddEntityWrapper(TextEntityType.Sub, style);
        }

        public void AddSup(string content, StyleProps style = null)
        {
            AddEntity(TextEntityType.Sup, content, style);
        }

        /// <summary>
        /// This overload creates a Sup wrapper.
        /// </summary>
        public NoodleFormattedTextBuilder AddSup(StyleProps style = null)
        {
            return AddEntityWrapper(TextEntityType.Sup, style);
        }
    }
}
