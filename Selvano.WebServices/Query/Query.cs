/*
 * Parses a query string with an ANTLR lexer and parser into a tree of SymNode objects under a
 * Root, then runs that tree against the core through a Manager. Each static Manager entry point
 * builds a Manager and parses the query into a Root, then prepares a core query handle. It
 * executes the root expressions in order, reads the result as XML, and releases the handle in a
 * finally block. During execution, variable references become SetObject instances that hold core
 * set handles. Function calls and binary operations replace those handles with the handles the
 * core returns. Object ids and function parameters reach the core as count-prefixed binary
 * streams.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Antlr.Runtime;

using Selvano.Utils;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.Query
{
  /// <summary>
  /// Base of every syntax tree node; Parent is set by whichever node or Root the child is attached
  /// to.
  /// </summary>
  public class SymNode
  {
    internal SymNode()
    {
    }

    internal SymNode Parent
    {
      get;
      set;
    }

    /// <summary>
    /// Returns null, so a node type that does not override it adds null to Root.Execute's result.
    /// </summary>
    internal virtual Selvano.WebServices.Query.Object Execute(Root root)
    {
      return null;
    }
  }

  public class Expression : SymNode
  {
    internal Expression()
    {
    }

    /// <summary>
    /// Does nothing here; AssignableSetRef overrides it to mark itself as the target of an
    /// assignment.
    /// </summary>
    internal virtual void SetIsToBeAssignedTo()
    {
    }
  }

  // ----------------------------------------------------------------------

  public class ExpressionCollection : List<Expression>
  {
    public ExpressionCollection()
    {
    }
  }

  // ----------------------------------------------------------------------

  public class Root : SymNode
  {
    private readonly ExpressionCollection rootExpressions;
    private readonly Manager manager;

    internal Manager QueryManager
    {
      get
      {
        return manager;
      }
    }

    internal Root(Manager manager, string query)
    {
      this.manager = manager;

      rootExpressions = new ExpressionCollection();

      // Parsing happens entirely in the constructor: the lexer and parser are given this Root
      // through initialize before parser.query() runs the top rule.
      ANTLRStringStream stream = new ANTLRStringStream(query);
      QueryLexer lexer = new QueryLexer(stream);
      lexer.initialize(this);

      CommonTokenStream tokenStream = new CommonTokenStream(lexer);
      QueryParser parser = new QueryParser(tokenStream);
      parser.initialize(this);
      parser.query();
    }
    
    // "Main function"
    internal Selvano.WebServices.Query.Object Execute()
    {
      // Each root expression runs in the order it was added, and only the last result is returned;
      // with no root expressions the result stays null.
      Selvano.WebServices.Query.Object result = null;

      for (int i = 0; i < rootExpressions.Count; ++i)
      {
        SymNode expr = rootExpressions[i];
        result = expr.Execute(this);
      }

      return result;
    }

    internal void AddRootExpression(Expression expr)
    {
      rootExpressions.Add(expr);
      // Parent is set after the add, so the expression is already in the list when it is linked.
      expr.Parent = this;
    }
  }

  // ----------------------------------------------------------------------

  public class BinaryOperation : Expression
  {
    /// <summary>
    /// Fixed at construction, so the Lhs setter can check for an assignment when the left side is
    /// attached.
    /// </summary>
    private readonly BinaryOperationType type;

    private Expression lhs;
    private Expression rhs;

    internal Expression Lhs
    {
      set
      {
        // For an Assignment, the left side is flagged before it ever runs, so an AssignableSetRef
        // asks the core for its named set with toBeAssignedTo true.
        value.Parent = this;
        lhs = value;

        if (type == BinaryOperationType.Assignment)
        {
          lhs.SetIsToBeAssignedTo();
        }
      }
    }

    internal Expression Rhs
    {
      set
      {
        value.Parent = this;
        rhs = value;
      }
    }

    internal BinaryOperation(BinaryOperationType type)
    {
      this.type = type;
    }

    /// <summary>
    /// Both sides must be set before this runs; the right side executes first, then the left.
    /// </summary>
    internal override Selvano.WebServices.Query.Object Execute(Root root)
    {
      Selvano.WebServices.Query.Object rhsResult = rhs.Execute(root);
      Selvano.WebServices.Query.Object lhsResult = lhs.Execute(root);

      // Always passes assign as true, so SetObject writes the result into the left set's own
      // handle and keeps the returned handle; the left object is then the result.
      lhsResult.BinaryOperator(type, rhsResult, true);

      return lhsResult;
    }
  }

  // ----------------------------------------------------------------------

  public class VarRef : Expression
  {
    internal VarRef()
    {
    }
  }

  // ----------------------------------------------------------------------

  public class SelvanoObjectId
  {
    private readonly ProductId productId;
    private readonly int modelId;
    private readonly int subModelId;
    private readonly int objectId;
    private readonly int subObjectId;

    /// <summary>
    /// Parses the product name case-insensitively with Enum.Parse, which throws when no ProductId
    /// member matches.
    /// </summary>
    public SelvanoObjectId(string productId, int modelId, int subModelId, int objectId, int subObjectId)
    {
      this.productId = StrToProductId(productId); // Can throw exception
      this.modelId = modelId;
      this.subModelId = subModelId;
      this.objectId = objectId;
      this.subObjectId = subObjectId;
    }

    /// <summary>
    /// Takes subModelId before modelId, unlike the string overload; each argument is stored in the
    /// field of its own name.
    /// </summary>
    public SelvanoObjectId(ProductId productId, int subModelId, int modelId, int objectId, int subObjectId)
    {
      this.productId = productId;
      this.modelId = modelId;
      this.subModelId = subModelId;
      this.objectId = objectId;
      this.subObjectId = subObjectId;
    }

    public static ProductId StrToProductId(string productIdStr)
    {
      return (ProductId)Enum.Parse(typeof(ProductId), productIdStr, true);
    }

    /// <summary>
    /// Writes five 32-bit little-endian integers, 20 bytes per id, with the product enum cast to
    /// int first.
    /// </summary>
    internal void WriteTo(BinaryWriter bw)
    {
      bw.Write((int)productId);
      bw.Write(modelId);
      bw.Write(subModelId);
      bw.Write(objectId);
      bw.Write(subObjectId);
    }

    // ----------------------------------------------------------------------

    internal class Collection : List<SelvanoObjectId>
    {
      /// <summary>
      /// Writes the count, then each id; for two ids that is 4 + 2 × 20 = 44 bytes. The stream is
      /// returned with its position at the end of the data.
      /// </summary>
      internal MemoryStream GetAsStream()
      {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);

        bw.Write(this.Count);

        for (int i = 0; i < this.Count; ++i)
        {
          SelvanoObjectId obj = this[i];
          obj.WriteTo(bw);
        }

        return ms;
      }
    }
  }

  // ----------------------------------------------------------------------

  public class ObjectIdSetRef : VarRef
  {
    private readonly SelvanoObjectId.Collection objects;

    internal ObjectIdSetRef()
    {
      objects = new SelvanoObjectId.Collection();
    }

    /// <summary>
    /// The product name is parsed here, so an unknown product fails as soon as the id is added, not
    /// at execution.
    /// </summary>
    internal void AddObjectId(string productIdStr, int modelId, int subModelId, int objectId, int subObjectId)
    {
      SelvanoObjectId id = new SelvanoObjectId(productIdStr, modelId, subModelId, objectId, subObjectId);
      objects.Add(id);
    }

    /// <summary>
    /// Each execution asks the core for a new set built from all collected ids.
    /// </summary>
    internal override Selvano.WebServices.Query.Object Execute(Root root)
    {
      return new SetObject(root.QueryManager, objects);
    }
  }

  // ----------------------------------------------------------------------

  public class AssignableSetRef : VarRef
  {
    private readonly string name;
    /// <summary>
    /// Set only through SetIsToBeAssignedTo, which BinaryOperation's Lhs setter calls for
    /// assignments.
    /// </summary>
    private bool isToBeAssignedTo;

    internal AssignableSetRef(string name)
    {
      this.name = name;
    }

    internal override Selvano.WebServices.Query.Object Execute(Root root)
    {
      // The name and assignment flag go to Manager.InitializeNamedSet, which needs the query
      // handle prepared.
      return new SetObject(root.QueryManager, name, isToBeAssignedTo);
    }

    internal override void SetIsToBeAssignedTo()
    {
      isToBeAssignedTo = true;
    }
  }

  // ----------------------------------------------------------------------

  public class ResultSetRef : AssignableSetRef
  {
    /// <summary>
    /// The name "result" only reaches the base class; the overridden Execute never passes it to the
    /// core.
    /// </summary>
    internal ResultSetRef()
      : base("result")
    {
    }

    internal override Selvano.WebServices.Query.Object Execute(Root root)
    {
      // Uses the fixed result handle constant without a core call.
      return new SetObject(root.QueryManager);
    }
  }

  // ----------------------------------------------------------------------

  public class VariableExpression : Expression
  {
    private readonly Container functionCalls;
    private VarRef variable;

    internal VariableExpression()
    {
      functionCalls = new Container();
    }

    internal VarRef Variable
    {
      set
      {
        variable = value;
        // A null variable is accepted here and gets no Parent, but Execute needs a variable to be
        // set.
        if (variable != null)
        {
          variable.Parent = this;
        }
      }
    }

    internal void AddFunctionCall(FunctionCall funcCall)
    {
      functionCalls.Add(funcCall);
      funcCall.Parent = this;
    }
    
    internal override Selvano.WebServices.Query.Object Execute(Root root)
    {
      // The variable's object feeds the first function call, and each call's result feeds the
      // next. For a SetObject, each call returns the same object with a replaced handle.
      Selvano.WebServices.Query.Object result = variable.Execute(root);

      for (int i = 0; i < functionCalls.Count; ++i)
      {
        FunctionCall funcCall = functionCalls[i];
        result = funcCall.Execute(result);
      }

      return result;
    }

    // -------------------------------------------------------------------

    private class Container : List<FunctionCall>
    {
    }
  }

  // ----------------------------------------------------------------------

  public class FunctionCall : Expression
  {
    private readonly ParameterCollection parameters;
    private readonly string functionSymbol;

    internal FunctionCall(string functionSymbol)
    {
      this.functionSymbol = functionSymbol;
      parameters = new ParameterCollection();
    }

    internal void AddParameter(Parameter parameter)
    {
      parameters.Add(parameter);
    }

    internal override Selvano.WebServices.Query.Object Execute(Root root)
    {
      // Function calls run only through the overload below, which takes the object that
      // VariableExpression supplies; reaching this overload is an error.
      throw SelvanoException.Make("Called unsupported Execute-method for a FunctionCall-object.");
    }

    internal Selvano.WebServices.Query.Object Execute(Query.Object obj)
    {
      // The object decides which functions it supports; the base Object throws for any symbol.
      return obj.EvaluateFunction(functionSymbol, parameters);
    }

    // ------------------------------------------------------------------

    internal class ParameterCollection : List<Parameter>
    {
      /// <summary>
      /// Writes the parameter count, then each parameter's name and value through
      /// Functions.WriteStringToWriter; the position is left at the end of the data.
      /// </summary>
      public MemoryStream GetAsStream()
      {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);

        bw.Write(this.Count);

        for (int i = 0; i < this.Count; ++i)
        {
          Parameter param = this[i];
          param.WriteTo(bw);
        }

        return ms;
      }
    }
  }

  // ----------------------------------------------------------------------

  public class Parameter
  {
    private readonly string name;
    private readonly string value;

    internal Parameter(string name, string value)
    {
      this.name = name;
      this.value = value;
    }

    internal void WriteTo(BinaryWriter bw)
    {
      Functions.WriteStringToWriter(bw, name);
      Functions.WriteStringToWriter(bw, value);
    }
  }

  // ----------------------------------------------------------------------

  class Object
  {
    /// <summary>
    /// Both virtual operations throw here, so only subclasses that override them, such as
    /// SetObject, support operators and functions.
    /// </summary>
    protected Manager manager;

    /// <summary>
    /// Classes derived from QueryObject should allocate their resources in 
    /// constructor so objects work properly.
    /// </summary>
    public Object(Manager manager)
    {
      this.manager = manager;
    }

    internal virtual void BinaryOperator(BinaryOperationType type, Object other, bool assign)
    {
      throw SelvanoException.Make("Attempted to use BinaryOperator for object type that doesn't support it.");
    }

    internal virtual Selvano.WebServices.Query.Object EvaluateFunction(string functionSymbol, FunctionCall.ParameterCollection parameters)
    {
      throw SelvanoException.Make("Attempted to evaluate function \"" + functionSymbol + "\" for object type that doesn't support it.");
    }
  }

  // ----------------------------------------------------------------------

  class SetObject : Object
  {
    /// <summary>
    /// Core handle of the current set; operations and functions replace it with the handle the core
    /// returns.
    /// </summary>
    private nint handle;

    public SetObject(Manager manager)
      : base(manager)
    {
      handle = WasConstants.RESULT_OBJECT_HANDLE;
    }

    public SetObject(Manager manager, string name, bool toBeAssignedTo = false)
      : base(manager)
    {
      handle = manager.InitializeNamedSet(name, toBeAssignedTo);
    }

    public SetObject(Manager manager, SelvanoObjectId.Collection objects)
      : base(manager)
    {
      handle = manager.InitializeSet(objects);
    }

    internal override void BinaryOperator(BinaryOperationType type, Object other, bool assign)
    {
      SetObject otherSet = other as SetObject;

      if (otherSet == null)
      {
        throw SelvanoException.Make("Attempted to use SetOperator for object type that doesn't support it.");
      }

      if (assign)
      {
        // In assignment mode the object's own handle is both the target and the left operand.
        handle = manager.WasObjectOperation(type, handle, handle, otherSet.handle);
      }
      else
      {
        // Otherwise the target is the create-new constant, and the returned handle still replaces
        // this object's handle.
        handle = manager.WasObjectOperation(type, WasConstants.CREATE_NEW_OBJECT_HANDLE, handle, otherSet.handle);
      }
    }

    internal override Selvano.WebServices.Query.Object EvaluateFunction(string functionSymbol, FunctionCall.ParameterCollection parameters)
    {
      // Replaces the handle and returns this object, so a chain of calls keeps working on one
      // SetObject.
      handle = manager.EvaluateFunction(handle, functionSymbol, parameters);
      return this;
    }
  }

  // ----------------------------------------------------------------------

  public class Manager
  {
    private readonly string sessionId;
    private readonly string query;
    private readonly string criteria;
    private readonly string sortBy;
    private readonly string attributes;
    private readonly string options;

    /// <summary>
    /// Valid only between PrepareForExecute and FinalizeExecute; the set and function methods below
    /// pass it, so they must run during root.Execute.
    /// </summary>
    private nint wasQueryHandle;

    private Manager(string sessionId, string query, string criteria, string sortBy, string attributes, string options)
    {
      this.sessionId = sessionId;
      this.query = query;
      // Null optional strings become empty before they reach the core; sessionId and query are
      // kept as given.
      this.criteria = (criteria ?? string.Empty);
      this.sortBy = (sortBy ?? string.Empty);
      this.attributes = (attributes ?? string.Empty);
      this.options = (options ?? string.Empty);
    }

    public static ResultSetHierarchy QueryObjects(string sessionId, string query, string criteria, string sortBy, string attributes, string options)
    {
      Manager q = new Manager(sessionId, query, criteria, sortBy, attributes, options);
      return q.ProcessQuery();
    }

    public static IEnumerable<string> QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options)
    {
      // Attributes are fixed to "id" for the id-only result.
      Manager q = new Manager(sessionId, query, criteria, sortBy, "id", options);
      return q.ProcessQueryObjectIds();
    }

    public static BaseInterface.Objects.BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options)
    {
      // The single object id is wrapped in brackets to form the query text, with no criteria or
      // sort order.
      Manager q = new Manager(sessionId, "[" + objectId + "]", string.Empty, string.Empty, attribute, options);
      ResultSetHierarchy root = q.ProcessQuery();
      return root.AsBinaryDataResult();
    }

    public static string GetAttributeAsString(string sessionId, string objectId, string attribute, string options)
    {
      Manager q = new Manager(sessionId, "[" + objectId + "]", string.Empty, string.Empty, attribute, options);
      ResultSetHierarchy root = q.ProcessQuery();
      return root.AsStringResult();
    }

    public static IDictionary<string,string> GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options)
    {
      Manager q = new Manager(sessionId, "[" + objectId + "]", string.Empty, string.Empty, attributes, options);
      ResultSetHierarchy root = q.ProcessQuery();
      return root.AsStringDictionaryResult();
    }

    internal nint InitializeSet(SelvanoObjectId.Collection objects)
    {
      return WasCoreInterface.QueryInitializeSet(wasQueryHandle, objects.GetAsStream());
    }

    internal nint InitializeNamedSet(string setName, bool toBeAssignedTo = false)
    {
      return WasCoreInterface.QueryInitializeNamedSet(wasQueryHandle, setName, toBeAssignedTo);
    }

    internal nint WasObjectOperation(BinaryOperationType type, nint target, nint lhs, nint rhs)
    {
      return WasCoreInterface.QueryExecuteObjectOperation(wasQueryHandle, type, target, lhs, rhs);
    }

    internal nint EvaluateFunction(nint handle, string functionSymbol, FunctionCall.ParameterCollection parameters)
    {
      return WasCoreInterface.QueryEvaluateFunction(wasQueryHandle, handle, functionSymbol, parameters.GetAsStream());
    }

    // ------------------------------------------------------------------

    private ResultSetHierarchy ProcessQuery()
    {
      // The query is parsed before a handle is prepared, so a parse error leaves nothing to
      // finalize.
      Root root = new Root(this, query);

      PrepareForExecute();
      ResultSetHierarchy result;
      try
      {
        root.Execute();
        result = WasCoreInterface.QueryGetResultAsXml(wasQueryHandle, criteria, sortBy, attributes);
      }
      finally
      {
        // Also when Execute or QueryGetResultAsXml throws, so the core query handle is released.
        FinalizeExecute();
      }

      // Labels the result after the handle is released; it is not needed for this step.
      result.RootNodeLabel = "ResultSet";
      return result;
    }

    private IEnumerable<string> ProcessQueryObjectIds()
    {
      Root root = new Root(this, query);

      PrepareForExecute();
      ResultSetHierarchy result;
      try
      {
        root.Execute();
        result = WasCoreInterface.QueryGetResultAsXml(wasQueryHandle, criteria, sortBy, attributes);
      }
      finally
      {
        FinalizeExecute();
      }

      // Converts the XML result after finalization, using the "id" attribute that QueryObjectIds
      // requests.
      return result.AsObjectIdCollectionResult();
    }

    // ------------------------------------------------------------------

    private void PrepareForExecute()
    {
      // Overwrites the field, so each Manager serves one query at a time.
      wasQueryHandle = WasCoreInterface.QueryPrepare(sessionId, options);
    }

    private void FinalizeExecute()
    {
      // Releases the core query handle; the handles of sets created during execution are not used
      // after this.
      WasCoreInterface.QueryFinalize(wasQueryHandle);
    }
  }

}
