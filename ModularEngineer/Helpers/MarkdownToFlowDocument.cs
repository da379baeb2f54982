/*
 * Renders a small subset of Markdown as a WPF FlowDocument. The file and theme entry points read
 * the text and pick brushes, then all paths meet in the five-argument Convert. Convert splits the
 * text into lines and classifies each as a level one to three heading, a blank line or plain text.
 * Consecutive plain lines gather into one open paragraph, and a heading, blank line or end of
 * input closes it. ParseInlineFormatting turns each plain line into runs for links, bold, italics
 * and inline code, and brushes left null fall back to light defaults.
 */
using ModularEngineer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace ModularEngineer.Helpers
{
    public static class MarkdownToFlowDocument
    {
        /// <summary>
        /// Light defaults, substituted whenever a caller passes null for a brush. They are created
        /// once and shared by every document built.
        /// </summary>
        private static readonly SolidColorBrush Heading1Brush = new BrushConverter().ConvertFromString("#0078D4") as SolidColorBrush;
        private static readonly SolidColorBrush Heading2Brush = new BrushConverter().ConvertFromString("#333333") as SolidColorBrush;
        private static readonly SolidColorBrush ContentBrush = new BrushConverter().ConvertFromString("#555555") as SolidColorBrush;
        private static readonly SolidColorBrush CodeBackgroundBrush = new BrushConverter().ConvertFromString("#F0F0F0") as SolidColorBrush;

        // 暗色主题默认颜色
        private static readonly SolidColorBrush DarkHeading1Brush = new BrushConverter().ConvertFromString("#5B9BD5") as SolidColorBrush;
        private static readonly SolidColorBrush DarkHeading2Brush = new BrushConverter().ConvertFromString("#E0E0E0") as SolidColorBrush;
        private static readonly SolidColorBrush DarkContentBrush = new BrushConverter().ConvertFromString("#C8C8C8") as SolidColorBrush;
        private static readonly SolidColorBrush DarkCodeBackgroundBrush = new BrushConverter().ConvertFromString("#2E2E2E") as SolidColorBrush;

        /// <summary>
        /// 从 Markdown 文件转换为 FlowDocument
        /// </summary>
        /// <param name="filePath">Markdown 文件路径</param>
        /// <returns>FlowDocument 对象</returns>
        public static FlowDocument ConvertFromMarkdownFile(string filePath)
        {
            // Passes nulls so that Convert substitutes the light defaults.
            return ConvertFromMarkdownFile(filePath, null, null, null, null);
        }

        /// <summary>
        /// 从 Markdown 文件转换为 FlowDocument（支持自定义颜色）
        /// </summary>
        /// <param name="filePath">Markdown 文件路径</param>
        /// <param name="heading1Brush">一级标题颜色</param>
        /// <param name="heading2Brush">二级标题颜色</param>
        /// <param name="contentBrush">正文颜色</param>
        /// <param name="codeBackgroundBrush">代码背景颜色</param>
        /// <returns>FlowDocument 对象</returns>
        public static FlowDocument ConvertFromMarkdownFile(string filePath, Brush heading1Brush, Brush heading2Brush, Brush contentBrush, Brush codeBackgroundBrush)
        {
            // A missing file yields a one-paragraph document carrying the message and path instead
            // of an exception, so a viewer shows the message in place of content.
            if (!File.Exists(filePath))
            {
                return new FlowDocument(
                    new Paragraph(new Run("文件未找到: " + filePath))
                );
            }

            string markdown = File.ReadAllText(filePath);
            return Convert(markdown, heading1Brush, heading2Brush, contentBrush, codeBackgroundBrush);
        }

        /// <summary>
        /// 根据当前主题从 Markdown 文件转换为 FlowDocument
        /// </summary>
        /// <param name="filePath">Markdown 文件路径</param>
        /// <returns>FlowDocument 对象</returns>
        public static FlowDocument ConvertFromMarkdownFileForCurrentTheme(string filePath)
        {
            // Only the exact value "light" selects light colours. A null configuration, a missing
            // Theme key or any other value, a different casing included, falls through to the dark
            // brushes.
            if (GlobalSettings.Configuration != null &&
                GlobalSettings.Configuration.TryGetValue("Theme", out string theme) &&
                theme == "light")
            {
                // light 主题使用默认颜色
                return ConvertFromMarkdownFile(filePath);
            }
            else
            {
                // dark 主题使用暗色颜色
                return ConvertFromMarkdownFile(
                    filePath,
                    DarkHeading1Brush,
                    DarkHeading2Brush,
                    DarkContentBrush,
                    DarkCodeBackgroundBrush
                );
            }
        }

        /// <summary>
        /// 将 Markdown 文本转换为 FlowDocument
        /// </summary>
        /// <param name="markdown">Markdown 文本</param>
        /// <returns>FlowDocument 对象</returns>
        public static FlowDocument Convert(string markdown)
        {
            return Convert(markdown, null, null, null, null);
        }

        /// <summary>
        /// 将 Markdown 文本转换为 FlowDocument（支持自定义颜色）
        /// </summary>
        /// <param name="markdown">Markdown 文本</param>
        /// <param name="heading1Brush">一级标题颜色</param>
        /// <param name="heading2Brush">二级标题颜色</param>
        /// <param name="contentBrush">正文颜色</param>
        /// <param name="codeBackgroundBrush">代码背景颜色</param>
        /// <returns>FlowDocument 对象</returns>
        public static FlowDocument Convert(string markdown, Brush heading1Brush, Brush heading2Brush, Brush contentBrush, Brush codeBackgroundBrush)
        {
            // 如果没有提供颜色，使用默认颜色
            heading1Brush = heading1Brush ?? Heading1Brush;
            heading2Brush = heading2Brush ?? Heading2Brush;
            contentBrush = contentBrush ?? ContentBrush;
            codeBackgroundBrush = codeBackgroundBrush ?? CodeBackgroundBrush;

            // Document-wide font and foreground; paragraphs and runs below inherit contentBrush
            // unless they set their own Foreground.
            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Microsoft YaHei"),
                FontSize = 13,
                Foreground = contentBrush,
                TextAlignment = TextAlignment.Left
            };

            // "\r\n" is listed first so a Windows line end splits once. Matched as two separators,
            // it would leave an empty entry that closes the open paragraph between every pair of
            // lines.
            string[] lines = markdown.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // The paragraph collecting plain lines, or null when none is open. Every branch that
            // ends a block must add it to the document before clearing it.
            Paragraph currentParagraph = null;

            foreach (string line in lines)
            {
                // 一级标题（H1）
                if (line.StartsWith("# ") && !line.StartsWith("## "))
                {
                    // Flushes the open text paragraph first so the heading lands after it in
                    // document order; the other heading branches do the same.
                    if (currentParagraph != null)
                    {
                        document.Blocks.Add(currentParagraph);
                        currentParagraph = null;
                    }

                    // Substring(2) drops the "# " marker and Trim removes surrounding spaces, so
                    // "#  Intro " gives "Intro".
                    Paragraph h1Paragraph = new Paragraph(new Run(line.Substring(2).Trim()))
                    {
                        FontSize = 20,
                        FontWeight = FontWeights.Bold,
                        Foreground = heading1Brush,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 20)
                    };
                    document.Blocks.Add(h1Paragraph);
                }
                // 二级标题（H2）
                else if (line.StartsWith("## "))
                {
                    if (currentParagraph != null)
                    {
                        document.Blocks.Add(currentParagraph);
                        currentParagraph = null;
                    }

                    Paragraph h2Paragraph = new Paragraph(new Run(line.Substring(3).Trim()))
                    {
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = heading2Brush,
                        Margin = new Thickness(0, 15, 0, 8)
                    };
                    document.Blocks.Add(h2Paragraph);
                }
                // 三级标题（H3）
                else if (line.StartsWith("### "))
                {
                    if (currentParagraph != null)
                    {
                        document.Blocks.Add(currentParagraph);
                        currentParagraph = null;
                    }

                    Paragraph h3Paragraph = new Paragraph(new Run(line.Substring(4).Trim()))
                    {
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Foreground = heading2Brush,
                        Margin = new Thickness(0, 10, 0, 6)
                    };
                    document.Blocks.Add(h3Paragraph);
                }
                // 空行
                else if (string.IsNullOrWhiteSpace(line))
                {
                    // Whitespace-only lines count as blank. They close the paragraph, and several
                    // in a row add nothing more because nothing is open.
                    if (currentParagraph != null)
                    {
                        document.Blocks.Add(currentParagraph);
                        currentParagraph = null;
                    }
                }
                // 普通文本内容
                else
                {
                    // Also reached by lines such as "#### Title" or "#Title", which fail every
                    // heading test. A paragraph is opened only when none is open, so consecutive
                    // lines share one.
                    if (currentParagraph == null)
                    {
                        currentParagraph = new Paragraph()
                        {
                            Margin = new Thickness(0, 0, 0, 10),
                            LineHeight = 22
                        };
                    }

                    // 处理行内格式：链接、加粗、斜体、代码
                    var inlineElements = ParseInlineFormatting(line, codeBackgroundBrush);
                    // Each plain line's inlines are followed by a LineBreak. So "a\nb\n\nc" gives
                    // a paragraph holding a, break, b, break and a second holding c, break. Every
                    // paragraph therefore ends in a trailing break.
                    foreach (var inline in inlineElements)
                    {
                        currentParagraph.Inlines.Add(inline);
                    }

                    // 段落换行
                    currentParagraph.Inlines.Add(new LineBreak());
                }
            }

            // 添加最后一个段落
            if (currentParagraph != null)
            {
                // Flushes text that runs to the end of input with no blank line after it; without
                // this step the last paragraph would be lost.
                document.Blocks.Add(currentParagraph);
            }

            return document;
        }

        /// <summary>
        /// 解析行内格式（链接、加粗、斜体、代码）
        /// </summary>
        private static List<Inline> ParseInlineFormatting(string text, Brush codeBackgroundBrush)
        {
            // Inlines are returned in text order: plain runs for the gaps between matches and one
            // formatted inline per match.
            var result = new List<Inline>();

            // 正则表达式匹配链接、加粗、斜体、代码
            var regex = new Regex(@"(\[([^\]]+)\]\(([^)]+)\)|\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`)");

            // At each position the alternation tries link, bold, italic and code in that order, so
            // "**x**" is taken as bold and not as italic "*x*". Matches never overlap. Groups 2
            // and 3 hold link text and target, 4 bold, 5 italic and 6 code.
            var matches = regex.Matches(text);
            // Marks the end of the previous match; the text between it and the next match becomes
            // a plain run.
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                // 添加匹配前的普通文本
                if (match.Index > lastIndex)
                {
                    string normalText = text.Substring(lastIndex, match.Index - lastIndex);
                    result.Add(new Run(normalText));
                }

                // 处理不同类型的格式
                if (match.Value.StartsWith("[") && match.Value.Contains("]("))
                {
                    // 链接
                    string linkText = match.Groups[2].Value;
                    string linkUrl = match.Groups[3].Value;

                    var hyperlink = new Hyperlink(new Run(linkText))
                    {
                        // A relative path or anchor has nowhere to open; it stays link text.
                        NavigateUri = Uri.TryCreate(linkUrl, UriKind.Absolute, out var linkUri) ? linkUri : null,
                        Foreground = new BrushConverter().ConvertFromString("#6BB8EA") as SolidColorBrush,
                        TextDecorations = TextDecorations.Underline
                    };

                    // A click hands the absolute URI to the operating system shell through
                    // UseShellExecute, so it opens in the user's default handler and not inside
                    // the document.
                    hyperlink.RequestNavigate += (sender, e) =>
                    {
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = e.Uri.AbsoluteUri,
                            UseShellExecute = true
                        });
                    };

                    result.Add(hyperlink);
                }
                else if (match.Value.StartsWith("**") && match.Value.EndsWith("**"))
                {
                    // 加粗
                    string boldText = match.Groups[4].Value;
                    // Example: "a **b** `c`" yields Run "a ", Bold "b", Run " " and a Consolas Run
                    // "c" on the code background.
                    result.Add(new Bold(new Run(boldText)));
                }
                else if (match.Value.StartsWith("`") && match.Value.EndsWith("`"))
                {
                    // 行内代码
                    string codeText = match.Groups[6].Value;
                    result.Add(new Run(codeText)
                    {
                        FontFamily = new FontFamily("Consolas"),
                        Background = codeBackgroundBrush
                    });
                }
                else if (match.Value.StartsWith("*") && match.Value.EndsWith("*"))
                {
                    // 斜体
                    string italicText = match.Groups[5].Value;
                    // Tested after bold because a bold match also starts and ends with an
                    // asterisk; taken here it would read the empty group 5.
                    result.Add(new Italic(new Run(italicText)));
                }

                // Advancing past the whole match keeps its markers out of the following plain run.
                lastIndex = match.Index + match.Length;
            }

            // 添加剩余的普通文本
            if (lastIndex < text.Length)
            {
                // Trailing text after the last match. A line with no matches comes back as one run
                // of the whole line.
                result.Add(new Run(text.Substring(lastIndex)));
            }

            return result;
        }
    }
}
