using Antlr.Runtime;

using Selvano.WebServices.BaseInterface;

namespace Selvano.WebServices.Query
{
  /// <summary>
  /// Lexer of the query language (Query.g), with the token types of QueryParser. A word inside "[ ]" is a
  /// PRODUCT_ID, elsewhere an IDENTIFIER; "$" alone is the result set and "$name" a named set; string
  /// literals are double-quoted with backslash escapes and keep their quotes. Whitespace is skipped, and
  /// any other character throws like the parser's ReportError.
  /// </summary>
  public class QueryLexer : Lexer
  {
    private bool inBrackets;

    public QueryLexer(ICharStream input)
      : base(input, new RecognizerSharedState())
    {
    }

    public override string GrammarFileName
    {
      get { return "Query.g"; }
    }

    /// <summary>
    /// The root is kept for symmetry with the parser; the lexer needs nothing from it.
    /// </summary>
    internal void initialize(Root root)
    {
    }

    public override void mTokens()
    {
      int c = input.LA(1);
      if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
      {
        while (input.LA(1) == ' ' || input.LA(1) == '\t' || input.LA(1) == '\r' || input.LA(1) == '\n')
          input.Consume();
        Skip();
        return;
      }
      if (IsIdentFirstChar(c))
      {
        ConsumeIdentChars();
        state.type = inBrackets ? QueryParser.PRODUCT_ID : QueryParser.IDENTIFIER;
        return;
      }
      if (c >= '0' && c <= '9')
      {
        while (input.LA(1) >= '0' && input.LA(1) <= '9')
          input.Consume();
        state.type = QueryParser.INT;
        return;
      }
      input.Consume();
      switch (c)
      {
        case '[': inBrackets = true; state.type = QueryParser.LBRACK; return;
        case ']': inBrackets = false; state.type = QueryParser.RBRACK; return;
        case '(': state.type = QueryParser.LPAREN; return;
        case ')': state.type = QueryParser.RPAREN; return;
        case ',': state.type = QueryParser.COMMA; return;
        case '.': state.type = QueryParser.DOT; return;
        case ':': state.type = QueryParser.COLON; return;
        case ';': state.type = QueryParser.SEMI; return;
        case '=': state.type = QueryParser.ASSIGN; return;
        case '$': ConsumeIdentChars(); state.type = QueryParser.NAMED_SET; return;
        case '"': StringLiteral(); return;
      }
      if (input.LA(1) == '=')
      {
        int type = c == '+' ? QueryParser.PLUS_ASSIGN : c == '-' ? QueryParser.MINUS_ASSIGN : c == '|' ? QueryParser.OR_ASSIGN
                 : c == '^' ? QueryParser.EOR_ASSIGN : c == '&' ? QueryParser.AND_ASSIGN : 0;
        if (type != 0)
        {
          input.Consume();
          state.type = type;
          return;
        }
      }
      Fail("Unexpected character '" + (char)c + "'");
    }

    private void StringLiteral()
    {
      while (input.LA(1) != '"')
      {
        if (input.LA(1) == CharStreamConstants.EndOfFile)
          Fail("Unterminated string literal");
        if (input.LA(1) == '\\')
          input.Consume();
        input.Consume();
      }
      input.Consume();
      state.type = QueryParser.STRING_LITERAL;
    }

    private static bool IsIdentFirstChar(int c)
    {
      return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
    }

    private void ConsumeIdentChars()
    {
      while (IsIdentFirstChar(input.LA(1)) || (input.LA(1) >= '0' && input.LA(1) <= '9'))
        input.Consume();
    }

    private void Fail(string message)
    {
      throw SelvanoException.Make("Error parsing query", message + "\r\nLine: " + input.Line + "\r\nColumn: " + input.CharPositionInLine);
    }
  }
}
