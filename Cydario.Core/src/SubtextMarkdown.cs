/*
 * Adds a Markdig block for lines that begin with "-# ". The parser opens a one-line leaf block
 * after that marker, and the renderer wraps the block's inline content in a paragraph with a small
 * element.
 */
using Markdig;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;

namespace Cydario.Core;

sealed class SubtextBlock : LeafBlock
{
    public SubtextBlock(BlockParser parser) : base(parser) => ProcessInlines = true;
}

sealed class SubtextBlockParser : BlockParser
{
    public SubtextBlockParser() => OpeningCharacters = ['-'];

    public override BlockState TryOpen(BlockProcessor processor)
    {
        // Indented code lines, and lines lacking the exact marker followed by a space, are left to
        // other parsers.
        if (processor.IsCodeIndent || !processor.Line.ToString().StartsWith("-# ", StringComparison.Ordinal)) return BlockState.None;
        var block = new SubtextBlock(this) { Column = processor.Column };
        block.Span.Start = processor.Start;
        block.Span.End = processor.Line.End;
        // Skips the three marker characters, so inline parsing sees only the text after them.
        processor.GoToColumn(processor.Column + 3);
        processor.NewBlocks.Push(block);
        // Break closes the block after this line, so each "-# " line becomes its own block.
        return BlockState.Break;
    }
}

sealed class SubtextHtmlRenderer : HtmlObjectRenderer<SubtextBlock>
{
    protected override void Write(HtmlRenderer renderer, SubtextBlock block)
    {
        renderer.Write("<p><small>");
        renderer.WriteLeafInline(block);
        renderer.WriteLine("</small></p>");
    }
}
