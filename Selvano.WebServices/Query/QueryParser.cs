/*
 * Parses a token stream of semicolon-separated set queries with the ANTLR 3 runtime and builds
 * model objects while parsing instead of returning a tree. query is the entry rule and calls
 * expressionList, which hands each parsed Expression to the Root given through initialize, so
 * initialize must run first. Each expression may open with a named-set target and an assignment
 * operator, then has a set reference or bracketed object-id list and a dot-chained list of
 * function calls with name=value parameters. Rules choose alternatives by peeking one or two
 * tokens with LA, push the FOLLOW bitsets for recovery, and send every RecognitionException to
 * ReportError, which throws a SelvanoException with line and column.
 */
using System;
using Antlr.Runtime;
using IList 		= System.Collections.IList;
using ArrayList 	= System.Collections.ArrayList;

using IDictionary	= System.Collections.IDictionary;
using Hashtable 	= System.Collections.Hashtable;


using Selvano.WebServices.BaseInterface;
namespace  Selvano.WebServices.Query 
{
    /// <summary>
    /// Recursive-descent parser where each lower-case public method is one grammar rule; it reads
    /// from the inherited input stream and either returns the object it built or adds to an object
    /// passed in by its caller.
    /// </summary>
    [System.CLSCompliant(false)]
    public class QueryParser : Parser
    {
        /// <summary>
        /// Token type codes that must match those of the tokens in the input stream; EOF is -1 and
        /// the grammar's own types run from 4 to 28, leaving 0 to 3 for the runtime's reserved
        /// types.
        /// </summary>
        public const int EOF = -1;
        /// <summary>
        /// Several lookahead tests below compare ranges of these codes, such as AND_ASSIGN to
        /// ASSIGN (4 to 5), IDENTIFIER to INT (14 to 15) and OR_ASSIGN to PLUS_ASSIGN (20 to 21),
        /// so renumbering them changes what those tests accept.
        /// </summary>
        public const int AND_ASSIGN = 4;
        public const int ASSIGN = 5;
        public const int COLON = 6;
        public const int COMMA = 7;
        public const int DEFAULT_SET_PREFIX = 8;
        public const int DOT = 9;
        public const int EOR_ASSIGN = 10;
        public const int ESCAPE_SEQUENCE = 11;
        public const int IDENT_CHAR = 12;
        public const int IDENT_FIRST_CHAR = 13;
        public const int IDENTIFIER = 14;
        public const int INT = 15;
        public const int LBRACK = 16;
        public const int LPAREN = 17;
        public const int MINUS_ASSIGN = 18;
        public const int NAMED_SET = 19;
        public const int OR_ASSIGN = 20;
        public const int PLUS_ASSIGN = 21;
        public const int PRODUCT_ID = 22;
        public const int RBRACK = 23;
        public const int RPAREN = 24;
        public const int SEMI = 25;
        public const int SET_SUFFIX = 26;
        public const int STRING_LITERAL = 27;
        public const int WS = 28;

        /// <summary>
        /// Indexed by token type, so entry 14 is IDENTIFIER; the first four entries name the
        /// reserved types 0 to 3, and the order must follow the constants above.
        /// </summary>
        public static readonly string[] tokenNames = new string[] {
    		"<invalid>", "<EOR>", "<DOWN>", "<UP>", "AND_ASSIGN", "ASSIGN", "COLON", "COMMA", "DEFAULT_SET_PREFIX", "DOT", "EOR_ASSIGN", "ESCAPE_SEQUENCE", "IDENT_CHAR", "IDENT_FIRST_CHAR", "IDENTIFIER", "INT", "LBRACK", "LPAREN", "MINUS_ASSIGN", "NAMED_SET", "OR_ASSIGN", "PLUS_ASSIGN", "PRODUCT_ID", "RBRACK", "RPAREN", "SEMI", "SET_SUFFIX", "STRING_LITERAL", "WS"
		};
        /// <summary>
        /// Receives every top-level Expression in parse order; it stays null until initialize is
        /// called, and expressionList calls it without a check, so parsing without initialize fails
        /// with a NullReferenceException at the first expression.
        /// </summary>
        private Root root;


        /// <summary>
        /// Uses a fresh RecognizerSharedState, which holds the follow-set stack and the
        /// error-recovery flag that the rules below update.
        /// </summary>
        public QueryParser(ITokenStream input)
            : this(input, new RecognizerSharedState())
        {
        }
        /// <summary>
        /// Passing in a state lets recognizers share one follow stack and error flags; the base
        /// class keeps the token stream as input.
        /// </summary>
        public QueryParser(ITokenStream input, RecognizerSharedState state)
            : base(input, state)
        {
            InitializeCyclicDFAs();
        }

        /// <summary>
        /// Lets the runtime turn token type codes into the names in tokenNames.
        /// </summary>
        public override string[] TokenNames
        {
            get { return QueryParser.tokenNames; }
        }

        public override string GrammarFileName
        {
            get { return "Query.g"; }
        }

        /// <summary>
        /// Must be called before query with the Root that collects the parsed expressions; calling
        /// it again sends later expressions to the new Root.
        /// </summary>
        internal void initialize(Root root)
        {
            this.root = root;
        }

        /// <summary>
        /// Replaces the base class's reporting: it always throws, so the first syntax error leaves
        /// the rule with an exception carrying line, column and the exception text, joined by CR
        /// LF. When the error has a token, that token's text is added as the next token; otherwise
        /// only the position and the exception text are given.
        /// </summary>
        public override void ReportError(RecognitionException e)
        {
            // e.Token can be null, so its text is read only inside this branch.
            if (e.Token != null)
            {
                throw SelvanoException.Make("Error parsing query", "Next token: " + e.Token.Text + "\r\nLine: " + e.Line + "\r\nColumn: " + e.CharPositionInLine + "\r\nAdditional information: " + e.ToString());
            }
            else
            {
                throw SelvanoException.Make("Error parsing query", "Line: " + e.Line + "\r\nColumn: " + e.CharPositionInLine + "\r\nAdditional information: " + e.ToString());
            }
        }
        #region  query
        /// <summary>
        /// Entry rule: an optional expressionList, an optional trailing SEMI, then a required EOF.
        /// Empty input, a lone SEMI, and expressions with or without a final semicolon all parse,
        /// while any leftover token fails at the EOF match.
        /// </summary>
        public void query()
        {
            try
            {
                // The alt variables default to 2, meaning skip the optional part, and become 1
                // only when the lookahead token fits.
                int alt1 = 2;
                int LA1_0 = input.LA(1);

                // These four token types are the only ones that can begin an expression (see
                // expression and varExpression); any other token skips the list and goes straight
                // to the SEMI and EOF checks.
                if ((LA1_0 == IDENTIFIER || LA1_0 == LBRACK || LA1_0 == NAMED_SET || LA1_0 == STRING_LITERAL))
                {
                    alt1 = 1;
                }
                switch (alt1)
                {
                    case 1:
                        {
                            // PushFollow records which tokens may follow this call for the
                            // runtime's recovery, and the _fsp decrement pops it once the rule
                            // returns; every call site keeps this push and pop balanced.
                            PushFollow(FOLLOW_expressionList_in_query82);
                            expressionList();
                            state._fsp--;
                        }
                        break;

                }

                int alt2 = 2;
                int LA2_0 = input.LA(1);

                if ((LA2_0 == SEMI))
                {
                    alt2 = 1;
                }
                switch (alt2)
                {
                    case 1:
                        {
                            // Reached only for a SEMI that expressionList left behind, which is
                            // one not followed by another expression.
                            Match(input, SEMI, FOLLOW_SEMI_in_query85); 

                        }
                        break;

                }

                // Requiring EOF makes the whole input one query, so a stray token after the last
                // expression raises a mismatch that ReportError turns into an exception.
                Match(input, EOF, FOLLOW_EOF_in_query88); 

            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return;
        }
        #endregion  query


        #region  expressionList
        /// <summary>
        /// Parses one expression, passes it to root, then recurses for each further SEMI-separated
        /// expression, so expressions reach root in source order; three expressions give three
        /// AddRootExpression calls, and the call depth grows by one per expression.
        /// </summary>
        public void expressionList()
        {
            Expression expression1 = null;

            try
            {
                {
                    {
                        PushFollow(FOLLOW_expression_in_expressionList103);
                        expression1 = expression();
                        state._fsp--;

                        // A null expression is skipped instead of being handed to root.
                        if ((expression1 != null))
                        {
                            root.AddRootExpression(expression1);
                        }


                    }

                    int alt3 = 2;
                    int LA3_0 = input.LA(1);

                    // Two-token lookahead: a SEMI continues the list only if the token after it
                    // can start an expression. For IDENTIFIER SEMI IDENTIFIER SEMI EOF, the first
                    // SEMI is followed by IDENTIFIER and recurses, the second is followed by EOF
                    // and ends the list, leaving that SEMI for query.
                    if ((LA3_0 == SEMI))
                    {
                        int LA3_1 = input.LA(2);

                        if ((LA3_1 == IDENTIFIER || LA3_1 == LBRACK || LA3_1 == NAMED_SET || LA3_1 == STRING_LITERAL))
                        {
                            alt3 = 1;
                        }
                    }
                    switch (alt3)
                    {
                        case 1:
                            {
                                Match(input, SEMI, FOLLOW_SEMI_in_expressionList114);
                                PushFollow(FOLLOW_expressionList_in_expressionList116);
                                expressionList();
                                state._fsp--;
                            }
                            break;

                    }
                }
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return;
        }
        #endregion  expressionList


        #region  expression
        /// <summary>
        /// Builds a BinaryOperation whose Lhs is the target set and whose Rhs is the parsed
        /// VariableExpression. An explicit target is read only when the input opens with NAMED_SET
        /// followed by one of the six assignment operators; otherwise the expression becomes a
        /// plain Assign to the result set.
        /// </summary>
        public Expression expression()
        {
            Expression ret = null;

            AssignableSetRef lhsSet = null;
            BinaryOperation binaryOperation = null;
            VariableExpression rhs = null;

            try
            {
                int alt6 = 2;
                int LA6_0 = input.LA(1);

                // NAMED_SET alone cannot decide, because a right-hand side may also start with
                // NAMED_SET; the second token does. With NAMED_SET PLUS_ASSIGN the target path is
                // taken, with NAMED_SET DOT it is not and the named set is read as the right-hand
                // side.
                if ((LA6_0 == NAMED_SET))
                {
                    int LA6_1 = input.LA(2);

                    // The two ranges cover AND_ASSIGN with ASSIGN (4 to 5) and OR_ASSIGN with
                    // PLUS_ASSIGN (20 to 21); with EOR_ASSIGN and MINUS_ASSIGN these are exactly
                    // the six tokens binaryOperator accepts.
                    if (((LA6_1 >= AND_ASSIGN && LA6_1 <= ASSIGN) || LA6_1 == EOR_ASSIGN || LA6_1 == MINUS_ASSIGN || (LA6_1 >= OR_ASSIGN && LA6_1 <= PLUS_ASSIGN)))
                    {
                        alt6 = 1;
                    }
                }
                switch (alt6)
                {
                    case 1:
                        {
                            PushFollow(FOLLOW_assignableSet_in_expression138);
                            // assignableSet maps a one-character NAMED_SET to ResultSetRef, so an
                            // explicit target can still be the result set.
                            lhsSet = assignableSet();
                            state._fsp--;

                            PushFollow(FOLLOW_binaryOperator_in_expression142);
                            binaryOperation = binaryOperator();
                            state._fsp--;
                        }
                        break;

                }

                // With no target written, this builds the same Lhs and operation as a
                // one-character NAMED_SET followed by ASSIGN, since assignableSet maps that case
                // to ResultSetRef too.
                if (binaryOperation == null)
                {
                    binaryOperation = new BinaryOperation(BinaryOperationType.Assign);
                    lhsSet = new ResultSetRef();
                }

                if ((lhsSet != null))
                {
                    binaryOperation.Lhs = lhsSet;
                }

                PushFollow(FOLLOW_varExpression_in_expression154);
                rhs = varExpression();
                state._fsp--;

                // The right-hand side is parsed on both paths, so every expression needs a
                // varExpression, with or without a target in front.
                binaryOperation.Rhs = rhs;
                ret = binaryOperation;
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }

            return ret;
        }
        #endregion  expression


        #region  binaryOperator
        /// <summary>
        /// Maps the current assignment token to a new BinaryOperation: ASSIGN to Assign,
        /// PLUS_ASSIGN to Union, MINUS_ASSIGN to Sub, OR_ASSIGN to OR, EOR_ASSIGN to EOR and
        /// AND_ASSIGN to AND. Lhs and Rhs are left for expression to fill in.
        /// </summary>
        public BinaryOperation binaryOperator()
        {
            BinaryOperation ret = null;

            try
            {
                int alt7 = 6;
                switch (input.LA(1))
                {
                    case ASSIGN:
                        {
                            alt7 = 1;
                        }
                        break;
                    case PLUS_ASSIGN:
                        {
                            alt7 = 2;
                        }
                        break;
                    case MINUS_ASSIGN:
                        {
                            alt7 = 3;
                        }
                        break;
                    case OR_ASSIGN:
                        {
                            alt7 = 4;
                        }
                        break;
                    case EOR_ASSIGN:
                        {
                            alt7 = 5;
                        }
                        break;
                    case AND_ASSIGN:
                        {
                            alt7 = 6;
                        }
                        break;

                    // Any other token raises NoViableAltException; expression calls this rule only
                    // after checking that the second token is one of the six operators.
                    default:
                        NoViableAltException nvae_d7s0 =
        						new NoViableAltException("", 5, 0, input);

                        throw nvae_d7s0;
                }

                switch (alt7)
                {
                    case 1:
                        {
                            Match(input, ASSIGN, FOLLOW_ASSIGN_in_binaryOperator175);

                            ret = new BinaryOperation(BinaryOperationType.Assign);
                        }
                        break;
                    case 2:
                        {
                            Match(input, PLUS_ASSIGN, FOLLOW_PLUS_ASSIGN_in_binaryOperator186);

                            ret = new BinaryOperation(BinaryOperationType.Union);
                        }
                        break;
                    case 3:
                        {
                            Match(input, MINUS_ASSIGN, FOLLOW_MINUS_ASSIGN_in_binaryOperator197);

                            ret = new BinaryOperation(BinaryOperationType.Sub);
                        }
                        break;
                    case 4:
                        {
                            Match(input, OR_ASSIGN, FOLLOW_OR_ASSIGN_in_binaryOperator208);

                            ret = new BinaryOperation(BinaryOperationType.OR);
                        }
                        break;
                    case 5:
                        {
                            Match(input, EOR_ASSIGN, FOLLOW_EOR_ASSIGN_in_binaryOperator219);

                            ret = new BinaryOperation(BinaryOperationType.EOR);
                        }
                        break;
                    case 6:
                        {
                            Match(input, AND_ASSIGN, FOLLOW_AND_ASSIGN_in_binaryOperator230);

                            ret = new BinaryOperation(BinaryOperationType.AND);
                        }
                        break;
                }
            }

            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return ret;
        }
        #endregion  binaryOperator


        #region  assignableSet
        /// <summary>
        /// Consumes one NAMED_SET token and turns it into a set reference. Text longer than one
        /// character becomes an AssignableSetRef holding the full token text; shorter text means
        /// the result set. A 4-character token gives an AssignableSetRef with all 4 characters, a
        /// 1-character token gives a ResultSetRef.
        /// </summary>
        public AssignableSetRef assignableSet()
        {
            AssignableSetRef ret = null;

            IToken n = null;
            try
            {
                n = (IToken)Match(input, NAMED_SET, FOLLOW_NAMED_SET_in_assignableSet259);

                string id = n.Text;
                // Length alone decides, so any single-character NAMED_SET token names the result
                // set whatever that character is.
                if (id.Length > 1)
                    ret = new AssignableSetRef(n.Text);
                else
                    ret = new ResultSetRef();
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return ret;
        }
        #endregion  assignableSet
        #region  set
        /// <summary>
        /// Reads the set a function chain runs on: a NAMED_SET reference through assignableSet, or
        /// an object-id list between LBRACK and RBRACK; both come back typed as VarRef.
        /// </summary>
        public VarRef set()
        {
            VarRef ret = null;

            AssignableSetRef assignableSet2 = null;

            ObjectIdSetRef fullIdList3 = default(ObjectIdSetRef);
            try
            {
                int alt0 = 2;
                int LA0_0 = input.LA(1);

                if ((LA0_0 == NAMED_SET))
                {
                    alt0 = 1;
                }
                else if ((LA0_0 == LBRACK))
                {
                    alt0 = 2;
                }
                else
                {
                    // Any other first token raises NoViableAltException; varExpression calls set
                    // only after seeing NAMED_SET or LBRACK.
                    NoViableAltException nvae_d0s0 =
                   		new NoViableAltException("", 6, 0, input);

                    throw nvae_d0s0;
                }
                switch (alt0)
                {
                    case 1:
                        {
                            PushFollow(FOLLOW_assignableSet_in_set287);
                            // Shares assignableSet with the target side, so the same length rule
                            // picks between a named set and the result set here.
                            assignableSet2 = assignableSet();
                            state._fsp--;

                            ret = assignableSet2;
                        }
                        break;
                    case 2:
                        {
                            Match(input, LBRACK, FOLLOW_LBRACK_in_set300);
                            PushFollow(FOLLOW_fullIdList_in_set304);
                            fullIdList3 = fullIdList();
                            state._fsp--;

                            // The closing RBRACK is required; when it is missing, the ids read so
                            // far have already been added to the ObjectIdSetRef before the match
                            // fails.
                            Match(input, RBRACK, FOLLOW_RBRACK_in_set306);

                            ret = fullIdList3;
                        }
                        break;
                }
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return ret;
        }
        #endregion  set

        #region  fullIdList
        /// <summary>
        /// Creates the ObjectIdSetRef before reading any token and passes it to every fullId call,
        /// each of which adds one object id. If the first token is not PRODUCT_ID the list stays
        /// empty, so LBRACK RBRACK yields an empty set; otherwise ids are read for as long as a
        /// COMMA follows.
        /// </summary>
        public ObjectIdSetRef fullIdList()
        {
            ObjectIdSetRef ret = null;
            ret = new ObjectIdSetRef();

            try
            {
                int alt10 = 2;
                int LA10_0 = input.LA(1);

                if ((LA10_0 == PRODUCT_ID))
                {
                    alt10 = 1;
                }
                if (alt10 == 1)
                {
                    {
                        PushFollow(FOLLOW_fullId_in_fullIdList339);
                        fullId(ret);
                        state._fsp--;

                        // Each pass consumes one COMMA and one fullId; the loop stops at the first
                        // token that is not COMMA, which set then expects to be RBRACK. A trailing
                        // comma fails because fullId requires PRODUCT_ID.
                        while (true)
                        {
                            int alt9 = 2;
                            int LA9_0 = input.LA(1);

                            if ((LA9_0 == COMMA))
                            {
                                alt9 = 1;
                            }

                            if (alt9 != 1)
                            {
                                break;
                            }

                            Match(input, COMMA, FOLLOW_COMMA_in_fullIdList347);

                            PushFollow(FOLLOW_fullId_in_fullIdList353);
                            fullId(ret);
                            state._fsp--;
                        }
                    }
                }

            }

            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return ret;
        }
        #endregion  fullIdList


        #region  fullId
        /// <summary>
        /// Reads one object id and adds it to s through AddObjectId. After the PRODUCT_ID token
        /// comes an optional DOT INT giving dBId; only after that may COLON INT give mIdInt, then
        /// DOT INT give eIdInt, and only after that a further DOT INT give cusIdInt.
        /// </summary>
        public void fullId(ObjectIdSetRef s)
        {
            IToken productId = null;
            IToken dbToken = null;
            IToken mId = null;
            IToken eId = null;
            IToken cusId = null;


            // Values passed to AddObjectId for parts missing from the input, so absent numbers
            // arrive as 0.
            int dBId = 0;
            int mIdInt = 0;
            int eIdInt = 0;
            int cusIdInt = 0;

            try
            {
                productId = (IToken)Match(input, PRODUCT_ID, FOLLOW_PRODUCT_ID_in_fullId380);

                int alt14 = 2;
                int LA14_0 = input.LA(1);

                // Every numeric part hangs off this first DOT, so a bare PRODUCT_ID adds an id
                // with all four numbers 0.
                if ((LA14_0 == DOT))
                {
                    alt14 = 1;
                }
                switch (alt14)
                {
                    case 1:
                        {
                            Match(input, DOT, FOLLOW_DOT_in_fullId393);
                            dbToken = (IToken)Match(input, INT, FOLLOW_INT_in_fullId397);
                            int alt11 = 2;
                            int LA11_0 = input.LA(1);

                            // The COLON part can follow only the first number; a COLON after a
                            // later number is not part of this rule.
                            if ((LA11_0 == COLON))
                            {
                                alt11 = 1;
                            }
                            switch (alt11)
                            {
                                case 1:
                                    {
                                        Match(input, COLON, FOLLOW_COLON_in_fullId400);
                                        mId = (IToken)Match(input, INT, FOLLOW_INT_in_fullId404);
                                    }
                                    break;

                            }

                            int alt13 = 2;
                            int LA13_0 = input.LA(1);

                            if ((LA13_0 == DOT))
                            {
                                alt13 = 1;
                            }
                            switch (alt13)
                            {
                                case 1:
                                    {
                                        Match(input, DOT, FOLLOW_DOT_in_fullId409);
                                        eId = (IToken)Match(input, INT, FOLLOW_INT_in_fullId413);
                                        int alt12 = 2;
                                        int LA12_0 = input.LA(1);

                                        // The fourth number is looked for only after the third, so
                                        // with three DOT groups the numbers bind in order to dBId,
                                        // eIdInt and cusIdInt.
                                        if ((LA12_0 == DOT))
                                        {
                                            alt12 = 1;
                                        }
                                        switch (alt12)
                                        {
                                            case 1:
                                                {
                                                    Match(input, DOT, FOLLOW_DOT_in_fullId416);
                                                    cusId = (IToken)Match(input, INT, FOLLOW_INT_in_fullId420);
                                                }
                                                break;

                                        }
                                    }
                                    break;

                            }
                        }
                        break;

                }


                // Token texts are converted only after all matching is done. An INT text that does
                // not fit an int makes int.Parse throw, which the RecognitionException handler
                // does not catch. PRODUCT_ID DOT 3 COLON 7 DOT 12 gives dBId 3, mIdInt 7, eIdInt
                // 12, cusIdInt 0; PRODUCT_ID DOT 5 DOT 9 DOT 2 gives 5, 0, 9, 2.
                if ((dbToken != null))
                {
                    dBId = int.Parse((dbToken != null) ? dbToken.Text : null);
                }
                if ((mId != null))
                {
                    mIdInt = int.Parse((mId != null) ? mId.Text : null);
                }
                if ((cusId != null))
                {
                    cusIdInt = int.Parse((cusId != null) ? cusId.Text : null);
                }
                if ((eId != null))
                {
                    eIdInt = int.Parse((eId != null) ? eId.Text : null);
                }
                // Arguments go in the order product text, dBId, mIdInt, eIdInt, cusIdInt.
                s.AddObjectId((productId != null) ? productId.Text : null, dBId, mIdInt, eIdInt, cusIdInt);


            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return;
        }
        #endregion  fullId


        #region  varExpression
        /// <summary>
        /// Builds the right-hand side: a VariableExpression holding the set it operates on and the
        /// function calls applied to it in order. A set may be followed by DOT and a function
        /// chain; a chain with no set in front operates on the result set, so IDENTIFIER DOT
        /// IDENTIFIER gives Variable as ResultSetRef and two calls.
        /// </summary>
        public VariableExpression varExpression()
        {
            // Created before parsing so functionList can append calls to it directly.
            VariableExpression retval = new VariableExpression();

            VarRef set4 = null;



            try
            {
                int alt7 = 2;
                int LA7_0 = input.LA(1);

                // One token decides: LBRACK and NAMED_SET start a set, IDENTIFIER and
                // STRING_LITERAL start a function name, and these four together form the
                // expression start set checked in query and expressionList.
                if ((LA7_0 == LBRACK || LA7_0 == NAMED_SET))
                {
                    alt7 = 1;
                }
                else if ((LA7_0 == IDENTIFIER || LA7_0 == STRING_LITERAL))
                {
                    alt7 = 2;
                }
                else
                {
                    NoViableAltException nvae_d7s0 =
            		new NoViableAltException("", 14, 0, input);

                    throw nvae_d7s0;
                }
                switch (alt7)
                {
                    case 1:
                        {
                            PushFollow(FOLLOW_set_in_varExpression454);
                            set4 = set();
                            state._fsp--;

                            retval.Variable = set4;

                            int alt15 = 2;
                            int LA15_0 = input.LA(1);

                            if ((LA15_0 == DOT))
                            {
                                alt15 = 1;
                            }
                            // The chain after a set is optional, so a set on its own is a complete
                            // right-hand side with no calls.
                            switch (alt15)
                            {
                                case 1:
                                    {
                                        Match(input, DOT, FOLLOW_DOT_in_varExpression465);
                                        PushFollow(FOLLOW_functionList_in_varExpression467);
                                        // The calls are attached to the same retval that already
                                        // holds the set.
                                        functionList(retval);
                                        state._fsp--;
                                    }
                                    break;

                            }
                        }
                        break;
                    case 2:
                        {
                            PushFollow(FOLLOW_functionList_in_varExpression476);
                            functionList(retval);
                            state._fsp--;

                            // With no set written, the calls apply to a ResultSetRef.
                            retval.Variable = new ResultSetRef();
                        }
                        break;
                }
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return retval;
        }
        #endregion  varExpression

        #region  functionList
        /// <summary>
        /// Appends each function to varExpr before recursing on a following DOT, so calls are
        /// stored left to right: for f DOT g DOT h the AddFunctionCall order is f, g, h. Each DOT
        /// must be followed by another function, so a trailing DOT fails in functionSymbol.
        /// </summary>
        public void functionList(VariableExpression varExpr)
        {
            FunctionCall function5 = null;

            try
            {
                PushFollow(FOLLOW_function_in_functionList502);
                function5 = function();
                state._fsp--;

                varExpr.AddFunctionCall(function5);

                int alt8 = 2;
                int LA8_0 = input.LA(1);
                if ((LA8_0 == DOT))
                {
                    alt8 = 1;
                }
                switch (alt8)
                {
                    case 1:
                        {
                            Match(input, DOT, FOLLOW_DOT_in_functionList512);
                            PushFollow(FOLLOW_functionList_in_functionList514);
                            functionList(varExpr);
                            state._fsp--;
                        }
                        break;

                }
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return;
        }
        #endregion  functionList


        #region  function
        /// <summary>
        /// Reads a function name and its optional parameter list. The FunctionCall name is the
        /// input text from the start token to the stop token of functionSymbol, which is one
        /// IDENTIFIER or STRING_LITERAL token, so the name is that token's text as it appears in
        /// the stream.
        /// </summary>
        public FunctionCall function()
        {
            FunctionCall ret = null;

            QueryParser.functionSymbol_return fnc = default(QueryParser.functionSymbol_return);



            try
            {
                PushFollow(FOLLOW_functionSymbol_in_function534);
                fnc = functionSymbol();
                state._fsp--;

                ret = new FunctionCall((fnc != null) ? input.ToString((IToken)(fnc.Start), (IToken)fnc.Stop) : null);

                int alt11 = 2;
                int LA11_0 = input.LA(1);

                if ((LA11_0 == LPAREN))
                {
                    alt11 = 1;
                }
                // Without a following LPAREN the call gets no parameters, the same result as an
                // empty parenthesised list.
                switch (alt11)
                {
                    case 1:
                        {
                            PushFollow(FOLLOW_parameterList_in_function544);
                            parameterList(ret);
                            state._fsp--;
                        }
                        break;

                }
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return ret;
        }
        #endregion  function

        #region  parameterList
        /// <summary>
        /// Parses LPAREN, zero or more comma-separated parameters, then RPAREN, adding each
        /// parameter to funcCall in source order. An empty list is accepted, a comma must be
        /// followed by another parameter, and the closing RPAREN is required.
        /// </summary>
        public void parameterList(FunctionCall funcCall)
        {
            try
            {
                Match(input, LPAREN, FOLLOW_LPAREN_in_parameterList560);

                int alt13 = 2;
                int LA13_0 = input.LA(1);
                // A parameter starts with its name, which parameterSymbol accepts only as
                // IDENTIFIER or STRING_LITERAL; any other token skips straight to the RPAREN
                // match.
                if ((LA13_0 == IDENTIFIER || LA13_0 == STRING_LITERAL))
                {
                    alt13 = 1;
                }
                switch (alt13)
                {
                    case 1:
                        {
                            PushFollow(FOLLOW_parameter_in_parameterList567);
                            parameter(funcCall);
                            state._fsp--;

                            while (true)
                            {
                                int alt12 = 2;
                                int LA12_0 = input.LA(1);

                                if ((LA12_0 == COMMA))
                                {
                                    alt12 = 1;
                                }

                                if (alt12 != 1)
                                {
                                    break;
                                }

                                Match(input, COMMA, FOLLOW_COMMA_in_parameterList575);

                                PushFollow(FOLLOW_parameter_in_parameterList577);
                                parameter(funcCall);
                                state._fsp--;
                            }
                        }
                        break;

                }

                Match(input, RPAREN, FOLLOW_RPAREN_in_parameterList589);

            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return;
        }
        #endregion  parameterList


        #region  parameter
        /// <summary>
        /// Parses name ASSIGN value and adds a Parameter built from the raw token text of each
        /// side; nothing is converted, so an INT value 42 is stored as the text 42. Both texts come
        /// from the Start and Stop tokens that the single-token rules recorded.
        /// </summary>
        public void parameter(FunctionCall funcCall)
        {
            QueryParser.parameterSymbol_return pSymbol = default(QueryParser.parameterSymbol_return);

            QueryParser.value_return val = default(QueryParser.value_return);



            try
            {
                PushFollow(FOLLOW_parameterSymbol_in_parameter605);
                pSymbol = parameterSymbol();
                state._fsp--;

                // Only ASSIGN separates name and value; the compound operators that expression
                // accepts are not allowed here.
                Match(input, ASSIGN, FOLLOW_ASSIGN_in_parameter607);
                PushFollow(FOLLOW_value_in_parameter611);
                val = value();
                state._fsp--;


                Parameter p = new Parameter((pSymbol != null) ? input.ToString((IToken)(pSymbol.Start), (IToken)pSymbol.Stop) : null, (val != null) ? input.ToString((IToken)(val.Start), (IToken)val.Stop) : null);
                funcCall.AddParameter(p);
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return;
        }
        #endregion  parameter

        #region  value
        /// <summary>
        /// Accepts exactly one token of type IDENTIFIER, INT, NAMED_SET or STRING_LITERAL and
        /// records it as both Start and Stop so parameter can read its text.
        /// </summary>
        public QueryParser.value_return value()
        {
            QueryParser.value_return retval = new QueryParser.value_return();
            // Start is taken before consuming, and Stop is LT(-1), the token just consumed, so
            // both point at the same token.
            retval.Start = input.LT(1);

            try
            {
                // IDENTIFIER and INT are 14 and 15, so the range test covers both; anything else
                // raises MismatchedSetException.
                if ((input.LA(1) >= IDENTIFIER && input.LA(1) <= INT) || input.LA(1) == NAMED_SET || input.LA(1) == STRING_LITERAL)
                {
                    input.Consume();
                    // Clearing errorRecovery after a successful match lets later errors be
                    // reported again, since the runtime keeps this flag set while it is
                    // recovering.
                    state.errorRecovery = false;
                }
                else
                {
                    MismatchedSetException mse = new MismatchedSetException(null, input);
                    throw mse;
                }
                retval.Stop = input.LT(-1);
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return retval;
        }
        #endregion  value

        #region  functionSymbol
        /// <summary>
        /// Same single-token pattern as value, but only IDENTIFIER or STRING_LITERAL can name a
        /// function; INT and NAMED_SET are rejected.
        /// </summary>
        public QueryParser.functionSymbol_return functionSymbol()
        {
            QueryParser.functionSymbol_return retval = new QueryParser.functionSymbol_return();
            retval.Start = input.LT(1);

            try
            {
                if (input.LA(1) == IDENTIFIER || input.LA(1) == STRING_LITERAL)
                {
                    input.Consume();
                    state.errorRecovery = false;
                }
                else
                {
                    MismatchedSetException mse = new MismatchedSetException(null, input);
                    throw mse;
                }
                retval.Stop = input.LT(-1);
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return retval;
        }
        #endregion  functionSymbol

        #region  parameterSymbol
        /// <summary>
        /// Same shape as functionSymbol: a parameter name is one IDENTIFIER or STRING_LITERAL
        /// token.
        /// </summary>
        public QueryParser.parameterSymbol_return parameterSymbol()
        {
            QueryParser.parameterSymbol_return retval = new QueryParser.parameterSymbol_return();
            retval.Start = input.LT(1);

            try
            {
                if (input.LA(1) == IDENTIFIER || input.LA(1) == STRING_LITERAL)
                {
                    input.Consume();
                    state.errorRecovery = false;
                }
                else
                {
                    MismatchedSetException mse = new MismatchedSetException(null, input);
                    throw mse;
                }
                retval.Stop = input.LT(-1);
            }
            catch (RecognitionException re)
            {
                ReportError(re);
                Recover(input, re);
            }
            return retval;
        }
        #endregion  parameterSymbol

        /// <summary>
        /// Return scopes carrying the Start and Stop tokens of the single-token rules; callers pass
        /// them to input.ToString to get the matched text.
        /// </summary>
        public class value_return : ParserRuleReturnScope<IToken>
        {
            public value_return()
            {
            }
        }

        public class functionSymbol_return : ParserRuleReturnScope<IToken>
        {
            public functionSymbol_return()
            {
            }
        }

        public class parameterSymbol_return : ParserRuleReturnScope<IToken>
        {
            public parameterSymbol_return()
            {
            }
        }

        /// <summary>
        /// Has nothing to set up, because every decision in this parser is made by inline LA
        /// lookahead of one or two tokens.
        /// </summary>
        private void InitializeCyclicDFAs()
        {
        }

        #region Follow sets

        /// <summary>
        /// Follow sets: bit n is set when token type n may come next, and bit 1 stands for the end
        /// of the rule. This one is bit 25, SEMI.
        /// </summary>
        public static readonly BitSet FOLLOW_expressionList_in_query82 = new BitSet(new ulong[] { 0x2000000ul });
        public static readonly BitSet FOLLOW_SEMI_in_query85 = new BitSet(new ulong[] { 0x0ul });
        public static readonly BitSet FOLLOW_EOF_in_query88 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_expression_in_expressionList103 = new BitSet(new ulong[] { 0x2000002ul });
        /// <summary>
        /// 0x8094000 sets bits 14, 16, 19 and 27, that is IDENTIFIER, LBRACK, NAMED_SET and
        /// STRING_LITERAL, the tokens that can start an expression.
        /// </summary>
        public static readonly BitSet FOLLOW_SEMI_in_expressionList114 = new BitSet(new ulong[] { 0x8094000ul });
        public static readonly BitSet FOLLOW_expressionList_in_expressionList116 = new BitSet(new ulong[] { 0x2ul });
        /// <summary>
        /// 0x340430 sets bits 4, 5, 10, 18, 20 and 21, the six assignment operators that may follow
        /// a target set.
        /// </summary>
        public static readonly BitSet FOLLOW_assignableSet_in_expression138 = new BitSet(new ulong[] { 0x340430ul });
        public static readonly BitSet FOLLOW_binaryOperator_in_expression142 = new BitSet(new ulong[] { 0x8094000ul });
        public static readonly BitSet FOLLOW_varExpression_in_expression154 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_ASSIGN_in_binaryOperator175 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_PLUS_ASSIGN_in_binaryOperator186 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_MINUS_ASSIGN_in_binaryOperator197 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_OR_ASSIGN_in_binaryOperator208 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_EOR_ASSIGN_in_binaryOperator219 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_AND_ASSIGN_in_binaryOperator230 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_NAMED_SET_in_assignableSet259 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_assignableSet_in_set287 = new BitSet(new ulong[] { 0x2ul });
        /// <summary>
        /// After LBRACK comes PRODUCT_ID (bit 22) or, for an empty list, RBRACK (bit 23).
        /// </summary>
        public static readonly BitSet FOLLOW_LBRACK_in_set300 = new BitSet(new ulong[] { 0xC00000ul });
        public static readonly BitSet FOLLOW_fullIdList_in_set304 = new BitSet(new ulong[] { 0x800000ul });
        public static readonly BitSet FOLLOW_RBRACK_in_set306 = new BitSet(new ulong[] { 0x2ul });
        /// <summary>
        /// 0x82 is COMMA (bit 7) plus end of rule: after one id comes either another comma or the
        /// end of the list.
        /// </summary>
        public static readonly BitSet FOLLOW_fullId_in_fullIdList339 = new BitSet(new ulong[] { 0x82ul });
        public static readonly BitSet FOLLOW_COMMA_in_fullIdList347 = new BitSet(new ulong[] { 0x400000ul });
        public static readonly BitSet FOLLOW_fullId_in_fullIdList353 = new BitSet(new ulong[] { 0x82ul });
        /// <summary>
        /// 0x202 is DOT (bit 9) plus end of rule, the optional numeric part after a PRODUCT_ID.
        /// </summary>
        public static readonly BitSet FOLLOW_PRODUCT_ID_in_fullId380 = new BitSet(new ulong[] { 0x202ul });
        public static readonly BitSet FOLLOW_DOT_in_fullId393 = new BitSet(new ulong[] { 0x8000ul });
        /// <summary>
        /// After the first number: COLON (bit 6), DOT (bit 9) or the end of the rule.
        /// </summary>
        public static readonly BitSet FOLLOW_INT_in_fullId397 = new BitSet(new ulong[] { 0x242ul });
        public static readonly BitSet FOLLOW_COLON_in_fullId400 = new BitSet(new ulong[] { 0x8000ul });
        public static readonly BitSet FOLLOW_INT_in_fullId404 = new BitSet(new ulong[] { 0x202ul });
        public static readonly BitSet FOLLOW_DOT_in_fullId409 = new BitSet(new ulong[] { 0x8000ul });
        public static readonly BitSet FOLLOW_INT_in_fullId413 = new BitSet(new ulong[] { 0x202ul });
        public static readonly BitSet FOLLOW_DOT_in_fullId416 = new BitSet(new ulong[] { 0x8000ul });
        public static readonly BitSet FOLLOW_INT_in_fullId420 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_set_in_varExpression454 = new BitSet(new ulong[] { 0x202ul });
        public static readonly BitSet FOLLOW_DOT_in_varExpression465 = new BitSet(new ulong[] { 0x8094000ul });
        public static readonly BitSet FOLLOW_functionList_in_varExpression467 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_functionList_in_varExpression476 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_function_in_functionList502 = new BitSet(new ulong[] { 0x202ul });
        public static readonly BitSet FOLLOW_DOT_in_functionList512 = new BitSet(new ulong[] { 0x8094000ul });
        public static readonly BitSet FOLLOW_functionList_in_functionList514 = new BitSet(new ulong[] { 0x2ul });
        /// <summary>
        /// After a function name: LPAREN (bit 17) or the end of the rule.
        /// </summary>
        public static readonly BitSet FOLLOW_functionSymbol_in_function534 = new BitSet(new ulong[] { 0x20002ul });
        public static readonly BitSet FOLLOW_parameterList_in_function544 = new BitSet(new ulong[] { 0x2ul });
        /// <summary>
        /// After LPAREN: a parameter name (IDENTIFIER bit 14, STRING_LITERAL bit 27) or RPAREN (bit
        /// 24) for an empty list.
        /// </summary>
        public static readonly BitSet FOLLOW_LPAREN_in_parameterList560 = new BitSet(new ulong[] { 0x9004000ul });
        /// <summary>
        /// After a parameter: RPAREN (bit 24) or COMMA (bit 7).
        /// </summary>
        public static readonly BitSet FOLLOW_parameter_in_parameterList567 = new BitSet(new ulong[] { 0x1000080ul });
        public static readonly BitSet FOLLOW_COMMA_in_parameterList575 = new BitSet(new ulong[] { 0x8004000ul });
        public static readonly BitSet FOLLOW_parameter_in_parameterList577 = new BitSet(new ulong[] { 0x1000080ul });
        public static readonly BitSet FOLLOW_RPAREN_in_parameterList589 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_parameterSymbol_in_parameter605 = new BitSet(new ulong[] { 0x20ul });
        /// <summary>
        /// After ASSIGN in a parameter: IDENTIFIER, INT, NAMED_SET or STRING_LITERAL (bits 14, 15,
        /// 19, 27), matching the token test in value.
        /// </summary>
        public static readonly BitSet FOLLOW_ASSIGN_in_parameter607 = new BitSet(new ulong[] { 0x808C000ul });
        public static readonly BitSet FOLLOW_value_in_parameter611 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_set_in_value626 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_set_in_functionSymbol661 = new BitSet(new ulong[] { 0x2ul });
        public static readonly BitSet FOLLOW_set_in_parameterSymbol684 = new BitSet(new ulong[] { 0x2ul });

        #endregion
    }
}
