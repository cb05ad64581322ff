// Stand-in for SELVANO.WAS.Core.dll, the product's native object-store core, which can't be had here.
// A plain in-memory object store behind the exports that UnsafeNativeMethods.cs imports: users and settings
// from an ini file (path from the SELVANO_INI environment variable, else selvano.ini beside this library or
// two folders up), sessions, objects with attributes, files and references, the query functions and forms
// that the managed code sends, transactions with undo, and the callbacks after a commit. Licences are always
// refused. Built with g++ into a library named SELVANO.WAS.Core.dll so that Mono's DllImport finds it.
#include <algorithm>
#include <array>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <dlfcn.h>
#include <fstream>
#include <functional>
#include <map>
#include <memory>
#include <mutex>
#include <set>
#include <string>
#include <vector>

typedef char16_t WCHAR16;
typedef std::array<int, 5> Key;  // product, model, submodel, object, subobject
typedef std::vector<Key> Set;
typedef std::vector<std::pair<std::string, std::string>> Params;

struct DTResult { unsigned char *xResult; int32_t iResultLength; };
struct DTSettings { const WCHAR16 *programDataFilePath; const WCHAR16 *webServiceDataFilePath; };

struct Callbacks;
struct CallbacksVtbl {  // IWebServiceCallbacks: COM HRESULT methods with a trailing retval pointer
  int32_t (*QueryInterface)(Callbacks *, const uint8_t *, void **);
  uint32_t (*AddRef)(Callbacks *);
  uint32_t (*Release)(Callbacks *);
  int32_t (*OnObjectsChanged)(Callbacks *, int32_t, const WCHAR16 *, int32_t, int32_t, int32_t, int32_t, int32_t *, int32_t *, int32_t, int32_t *, int32_t, int32_t *, int32_t *);
  int32_t (*OnValueChange)(Callbacks *, int32_t, int32_t, int32_t, int32_t, int32_t, int32_t, const WCHAR16 *, const WCHAR16 *, const WCHAR16 *, int32_t *);
  int32_t (*GenerateWordReport)(Callbacks *, const WCHAR16 *, const WCHAR16 *, int32_t *);
  int32_t (*TriggerWorkflow)(Callbacks *, int32_t, int32_t, const WCHAR16 *, int32_t *);
  int32_t (*OnInitializeSettings)(Callbacks *, DTSettings *, int32_t *);
  int32_t (*OnLoadWorkflowTicket)(Callbacks *, int32_t, int32_t, const WCHAR16 *, const WCHAR16 *, const WCHAR16 *, int32_t *);
  int32_t (*OnUnloadWorkflowTicket)(Callbacks *, int32_t, int32_t *);
  int32_t (*OnLoadWorkflow)(Callbacks *, int32_t, const WCHAR16 *, int32_t, const WCHAR16 *, const WCHAR16 *, const WCHAR16 *, const WCHAR16 *, const WCHAR16 *, int32_t *);
  int32_t (*OnUnloadWorkflow)(Callbacks *, int32_t, int32_t *);
  int32_t (*GetGaugeInstance)(Callbacks *, void **, int32_t *);
  int32_t (*FreeGaugeInstance)(Callbacks *, void *);
};
struct Callbacks { const CallbacksVtbl *v; };

enum { NoError = 0, Fail = 1, Error = 2, ObjectNotFound = 3, LicenseCheckFailed = 4, Information = 8 };
enum { PO = 1, UM = 2, SC = 3 };
struct CoreError { int code; std::string message; };

// ---------------------------------------------------------------------------------------------------- text

static std::string U8(const WCHAR16 *s) {
  std::string out;
  for (; s && *s; ++s) {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (c < 0x80) out += char(c);
    else if (c < 0x800) { out += char(0xC0 | c >> 6); out += char(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { out += char(0xE0 | c >> 12); out += char(0x80 | (c >> 6 & 0x3F)); out += char(0x80 | (c & 0x3F)); }
    else { out += char(0xF0 | c >> 18); out += char(0x80 | (c >> 12 & 0x3F)); out += char(0x80 | (c >> 6 & 0x3F)); out += char(0x80 | (c & 0x3F)); }
  }
  return out;
}

static std::u16string U16(const std::string &s) {
  std::u16string out;
  for (size_t i = 0; i < s.size();) {
    unsigned char b = s[i];
    int extra = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
    uint32_t c = extra ? b & (0x3F >> extra) : b;
    for (int k = 1; k <= extra && i + k < s.size(); ++k) c = c << 6 | (s[i + k] & 0x3F);
    i += extra + 1;
    if (c >= 0x10000) { out += char16_t(0xD800 + ((c - 0x10000) >> 10)); out += char16_t(0xDC00 + ((c - 0x10000) & 0x3FF)); }
    else out += char16_t(c);
  }
  return out;
}

static std::string Lower(std::string s) { std::transform(s.begin(), s.end(), s.begin(), ::tolower); return s; }
static std::string Trim(const std::string &s) {
  size_t a = s.find_first_not_of(" \t\r\n"), b = s.find_last_not_of(" \t\r\n");
  return a == std::string::npos ? "" : s.substr(a, b - a + 1);
}
static bool Number(const std::string &s, int &n) {
  if (s.empty() || s.size() > 9 || s.find_first_not_of("0123456789") != std::string::npos) return false;
  n = atoi(s.c_str());
  return true;
}

// Strips one pair of surrounding quotes and the backslash escapes inside them.
static std::string Unquote(std::string s) {
  s = Trim(s);
  if (s.size() < 2 || s[0] != '"' || s.back() != '"') return s;
  std::string out;
  for (size_t i = 1; i + 1 < s.size(); ++i) out += s[i] == '\\' && i + 2 < s.size() ? s[++i] : s[i];
  return out;
}

// Splits on the separators outside quotes and parentheses.
static std::vector<std::string> SplitTop(const std::string &s, const char *separators) {
  std::vector<std::string> parts;
  std::string part;
  int depth = 0;
  bool quoted = false;
  for (size_t i = 0; i < s.size(); ++i) {
    char c = s[i];
    if (quoted && c == '\\' && i + 1 < s.size()) { part += c; part += s[++i]; continue; }
    if (c == '"') quoted = !quoted;
    else if (!quoted && c == '(') ++depth;
    else if (!quoted && c == ')') --depth;
    else if (!quoted && depth == 0 && strchr(separators, c)) { if (!Trim(part).empty()) parts.push_back(Trim(part)); part.clear(); continue; }
    part += c;
  }
  if (!Trim(part).empty()) parts.push_back(Trim(part));
  return parts;
}

// "Key=Value,Key2=\"a,b\"": keys are matched ignoring case.
static Params ParseOptions(const std::string &s) {
  Params result;
  for (auto &item : SplitTop(s, ",")) {
    size_t eq = item.find('=');
    if (eq != std::string::npos) result.push_back({Lower(Trim(item.substr(0, eq))), Unquote(item.substr(eq + 1))});
  }
  return result;
}
static std::string Option(const Params &p, const std::string &key) {
  for (auto &kv : p) if (kv.first == key) return kv.second;
  return "";
}
static bool OptionTrue(const Params &p, const std::string &key) { return Lower(Option(p, key)) == "true" || Option(p, key) == "1"; }

// "name(a=\"1\", b=2)": the lower-case name and its parameters.
static std::string SplitCall(const std::string &text, Params &params) {
  size_t open = text.find('(');
  if (open == std::string::npos) return Lower(Trim(text));
  size_t close = text.rfind(')');
  params = ParseOptions(text.substr(open + 1, (close == std::string::npos ? text.size() : close) - open - 1));
  return Lower(Trim(text.substr(0, open)));
}

// ---------------------------------------------------------------------------------------------------- ids

static const char *ProductCode(int p) { return p == PO ? "PO" : p == UM ? "UM" : p == SC ? "SC" : "?"; }

static std::string IdText(const Key &k) {
  std::string s = std::string(ProductCode(k[0])) + "." + std::to_string(k[1]);
  if (k[2]) s += ":" + std::to_string(k[2]);
  if (k[3] || k[4]) s += "." + std::to_string(k[3]);
  if (k[4]) s += "." + std::to_string(k[4]);
  return s;
}

// P[.m[:s][.o[.sub]]]; the product codes and their aliases are matched ignoring case.
static bool ParseId(std::string s, Key &k) {
  s = Trim(s);
  size_t end = s.find_first_of(".:");
  std::string code = Lower(s.substr(0, end));
  k = Key{0, 0, 0, 0, 0};
  if (code == "po" || code == "workflow" || code == "djinni_core") k[0] = PO;
  else if (code == "um" || code == "djinni_corepro") k[0] = UM;
  else if (code == "sc") k[0] = SC;
  else return false;
  if (end == std::string::npos) return true;
  std::string rest = s.substr(end);
  int field = 1;
  size_t i = 0;
  while (i < rest.size()) {
    char sep = rest[i++];
    size_t next = rest.find_first_of(".:", i);
    std::string num = rest.substr(i, next == std::string::npos ? std::string::npos : next - i);
    int value;
    if (!Number(num, value)) return false;
    if (sep == ':') { if (field != 2) return false; k[2] = value; field = 3; }
    else { if (field == 1) k[1] = value, field = 2; else if (field <= 3) k[3] = value, field = 4; else if (field == 4) k[4] = value, field = 5; else return false; }
    i = next == std::string::npos ? rest.size() : next;
  }
  return true;
}

static Set ParseIds(std::string s) {
  Set ids;
  for (char &c : s) if (c == '[' || c == ']') c = ' ';
  for (auto &item : SplitTop(s, ",")) {
    Key k;
    if (!ParseId(item, k)) throw CoreError{Error, "Invalid object id: " + item};
    if (std::find(ids.begin(), ids.end(), k) == ids.end()) ids.push_back(k);
  }
  return ids;
}

static std::string IdList(const Set &ids) {
  std::string s;
  for (auto &k : ids) s += (s.empty() ? "" : ",") + IdText(k);
  return s;
}

// ---------------------------------------------------------------------------------------------------- state

struct Binary { std::vector<uint8_t> data; std::string fileName, mimeType; };
struct Object {
  std::string type, name;
  Key typeKey{};
  Set parents;
  std::map<std::string, std::string> attrs;   // keys in lower case; references are comma-joined ids
  std::map<std::string, Binary> files;
  std::map<int, int> access;                   // user number -> access level
};
static bool Same(const Object &a, const Object &b) {
  if (a.name != b.name || a.parents != b.parents || a.attrs != b.attrs || a.access != b.access || a.files.size() != b.files.size()) return false;
  for (auto &f : a.files) {
    auto g = b.files.find(f.first);
    if (g == b.files.end() || g->second.data != f.second.data || g->second.fileName != f.second.fileName || g->second.mimeType != f.second.mimeType) return false;
  }
  return true;
}

struct User { std::string logon, password; int level; Key key; };
struct Session { Key user; std::map<std::string, std::shared_ptr<Set>> namedSets; };
struct Savepoint { std::map<Key, std::shared_ptr<Object>> before; int triggeringUserId; std::string options; };
struct Query { std::string session; Params options; std::vector<std::shared_ptr<Set>> sets; };
typedef std::vector<std::function<void()>> Batch;  // callbacks to make once the lock is released

static std::mutex g_lock, g_logLock;
static Callbacks *g_callbacks;
static bool g_loaded;
static std::string g_iniDir;
static std::map<std::string, std::map<std::string, std::string>> g_ini;  // section and key in lower case
static std::vector<User> g_users;
static std::map<Key, Object> g_objects;
static std::map<std::string, Key> g_types;  // "product:type" -> type object
static int g_next[4];
static std::map<std::string, Session> g_sessions;
static std::map<std::string, std::vector<Savepoint>> g_transactions;
static std::map<intptr_t, Query> g_queries;
static std::map<std::string, int> g_attributeIds;
static long g_counter;

static std::string Ini(const std::string &section, const std::string &key) {
  auto s = g_ini.find(Lower(section));
  if (s == g_ini.end()) return "";
  auto k = s->second.find(Lower(key));
  return k == s->second.end() ? "" : k->second;
}

static std::string IniPath(std::string path, bool folder) {
  if (!path.empty() && path[0] != '/') path = g_iniDir + path;
  if (folder && !path.empty() && path.back() != '/') path += '/';
  return path;
}

static Key Root(int product) { return Key{product, 0, 0, 0, 0}; }

static void Load() {
  if (g_loaded) return;
  g_loaded = true;
  std::string path = getenv("SELVANO_INI") ? getenv("SELVANO_INI") : "";
  if (path.empty()) {
    Dl_info info;
    dladdr((void *)&Load, &info);
    std::string dir = info.dli_fname ? info.dli_fname : "";
    dir = dir.substr(0, dir.rfind('/') + 1);
    path = std::ifstream(dir + "selvano.ini") ? dir + "selvano.ini" : dir + "../../selvano.ini";
  }
  g_iniDir = path.substr(0, path.rfind('/') + 1);
  std::ifstream in(path);
  std::string line, section;
  for (int p = PO; p <= SC; ++p) g_objects[Root(p)].type = "product", g_objects[Root(p)].name = ProductCode(p);
  while (std::getline(in, line)) {
    line = Trim(line);
    if (line.empty() || line[0] == ';' || line[0] == '#') continue;
    if (line[0] == '[') { section = Lower(line.substr(1, line.find(']') - 1)); continue; }
    size_t eq = line.find('=');
    if (eq == std::string::npos) continue;
    std::string key = Trim(line.substr(0, eq)), value = Trim(line.substr(eq + 1));
    g_ini[section][Lower(key)] = value;
    if (section == "users") {  // logon=password,accesslevel
      size_t comma = value.rfind(',');
      User u{key, value.substr(0, comma == std::string::npos ? value.size() : comma), comma == std::string::npos ? 1 : atoi(value.c_str() + comma + 1), Key{UM, 0, 0, ++g_next[UM], 0}};
      g_users.push_back(u);
      Object &o = g_objects[u.key];
      o.type = "user", o.name = u.logon, o.parents = {Root(UM)}, o.attrs["logon"] = u.logon;
    }
  }
}

static void WriteLog(const std::string &module, const std::string &message, int code) {
  std::lock_guard<std::mutex> guard(g_logLock);
  std::string path = getenv("SELVANO_LOG") ? getenv("SELVANO_LOG") : Ini("Core", "LogFile").empty() ? "" : IniPath(Ini("Core", "LogFile"), false);
  FILE *f = path.empty() ? stderr : fopen(path.c_str(), "a");
  if (!f) return;
  char stamp[32];
  time_t now = time(nullptr);
  strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
  fprintf(f, "%s\t%d\t%s\t%s\n", stamp, code, module.c_str(), message.c_str());
  if (f != stderr) fclose(f);
}

static void SetBytes(DTResult *r, const std::vector<uint8_t> &bytes) {
  if (!r) return;
  r->xResult = nullptr;
  r->iResultLength = (int32_t)bytes.size();
  if (bytes.empty()) return;
  r->xResult = (unsigned char *)malloc(bytes.size());
  memcpy(r->xResult, bytes.data(), bytes.size());
}
static void SetText(DTResult *r, const std::string &text) {
  std::u16string u = U16(text);
  std::vector<uint8_t> bytes(u.size() * 2);
  if (!u.empty()) memcpy(bytes.data(), u.data(), bytes.size());
  SetBytes(r, bytes);
}

// Runs an export under the lock; the callbacks it queued are made after the lock is released.
template <class F> static int32_t Run(DTResult *r, F body) {
  Batch batch;
  int32_t code = NoError;
  {
    std::unique_lock<std::mutex> lock(g_lock);
    Load();
    try { body(lock, batch); }
    catch (CoreError &e) { code = e.code; SetText(r, e.message); }
    catch (std::exception &e) { code = Fail; SetText(r, e.what()); }
  }
  for (auto &call : batch) call();
  return code;
}

// Makes one callback; a failed HRESULT or a nonzero result is logged.
static void Call(const char *name, std::function<int32_t(Callbacks *, int32_t *)> call) {
  Callbacks *cb = g_callbacks;
  if (!cb) return;
  int32_t result = -1;
  int32_t hr = call(cb, &result);
  if (hr < 0 || result != 0) WriteLog("WasCore", std::string(name) + " callback answered " + std::to_string(hr < 0 ? hr : result), Information);
}

static Session &SessionOf(const std::string &sid) {
  auto s = g_sessions.find(sid);
  if (s == g_sessions.end()) throw CoreError{Fail, "Invalid session: " + sid};
  return s->second;
}
static const User &UserOf(const Key &k) {
  for (auto &u : g_users) if (u.key == k) return u;
  throw CoreError{ObjectNotFound, "Unknown user " + IdText(k)};
}

static Object &Get(const Key &k) {
  auto o = g_objects.find(k);
  if (o == g_objects.end()) {
    if (k[0] >= PO && k[0] <= SC && !k[2] && !k[3] && !k[4]) {  // models exist implicitly
      Object &m = g_objects[k];
      m.type = "model", m.name = IdText(k);
      return m;
    }
    throw CoreError{ObjectNotFound, "Object not found: " + IdText(k)};
  }
  return o->second;
}

// ---------------------------------------------------------------------------------------------------- transactions

// Records the object's state before the first change in the session's innermost transaction.
static void Touch(const std::string &sid, const Key &k) {
  auto &stack = g_transactions[sid];
  if (stack.empty()) return;
  auto &before = stack.back().before;
  if (before.count(k)) return;
  auto o = g_objects.find(k);
  before[k] = o == g_objects.end() ? nullptr : std::make_shared<Object>(o->second);
}

static void Rollback(const std::string &sid) {
  auto &stack = g_transactions[sid];
  if (stack.empty()) return;
  for (auto &entry : stack.back().before) {
    if (entry.second) g_objects[entry.first] = *entry.second;
    else g_objects.erase(entry.first);
  }
  stack.pop_back();
}

static std::u16string W(const std::string &s) { return U16(s); }

// The workflow manager's (un)load callback for a workflow or workflow ticket object.
static void QueueLoad(const Key &k, const Object &o, bool exists, Batch &loads) {
  auto a = [&](const char *name) { auto v = o.attrs.find(name); return W(v == o.attrs.end() ? "" : v->second); };
  int number = k[3];
  if (o.type == "workflow" && !exists)
    loads.push_back([=] { Call("OnUnloadWorkflow", [&](Callbacks *c, int32_t *r) { return c->v->OnUnloadWorkflow(c, number, r); }); });
  else if (o.type == "workflow") {
    auto symbol = a("symbol"), definition = a("definition"), tickets = a("tickets"), types = a("boundtotypes"), status = a("status"), settings = a("targetsettings");
    int flags = atoi(U8(a("flags").c_str()).c_str());
    loads.push_back([=] { Call("OnLoadWorkflow", [&](Callbacks *c, int32_t *r) { return c->v->OnLoadWorkflow(c, number, symbol.c_str(), flags, definition.c_str(), tickets.c_str(), types.c_str(), status.c_str(), settings.c_str(), r); }); });
  } else if (o.type == "workflowticket" && !exists)
    loads.push_back([=] { Call("OnUnloadWorkflowTicket", [&](Callbacks *c, int32_t *r) { return c->v->OnUnloadWorkflowTicket(c, number, r); }); });
  else if (o.type == "workflowticket") {
    auto target = a("target"), status = a("status"), settings = a("targetsettings");
    int workflow = atoi(U8(a("workflow").c_str()).c_str());
    loads.push_back([=] { Call("OnLoadWorkflowTicket", [&](Callbacks *c, int32_t *r) { return c->v->OnLoadWorkflowTicket(c, number, workflow, target.c_str(), status.c_str(), settings.c_str(), r); }); });
  }
}

// After the outermost commit: workflow (un)loads, then OnObjectsChanged per product and model, then OnValueChange.
static void Commit(const std::string &sid, Batch &batch) {
  auto &stack = g_transactions[sid];
  if (stack.empty()) return;
  Savepoint top = stack.back();
  stack.pop_back();
  if (!stack.empty()) {
    for (auto &entry : top.before) stack.back().before.insert(entry);
    return;
  }
  auto s = g_sessions.find(sid);
  int user = top.triggeringUserId ? top.triggeringUserId : s != g_sessions.end() ? s->second.user[3] : 0;
  std::string origin = Option(ParseOptions(top.options), "origin");
  struct Group { std::vector<int> types, created, changed, deleted; };
  std::map<std::array<int, 3>, Group> groups;
  Batch loads, values;
  for (auto &entry : top.before) {
    const Key &k = entry.first;
    auto now = g_objects.find(k);
    const Object *after = now == g_objects.end() ? nullptr : &now->second, *before = entry.second.get();
    if (!before && !after) continue;
    if (before && after && Same(*before, *after)) continue;
    Group &g = groups[{k[0], k[1], k[2]}];
    if (!before) g.types.push_back(after->typeKey[3]), g.created.push_back(k[3]);
    else if (!after) g.deleted.push_back(k[3]);
    else g.changed.push_back(k[3]);
    QueueLoad(k, after ? *after : *before, after != nullptr, loads);
    if (!before || !after) continue;
    std::set<std::string> names;
    for (auto &kv : before->attrs) names.insert(kv.first);
    for (auto &kv : after->attrs) names.insert(kv.first);
    for (auto &name : names) {
      auto b = before->attrs.find(name), c = after->attrs.find(name);
      std::string oldValue = b == before->attrs.end() ? "" : b->second, newValue = c == after->attrs.end() ? "" : c->second;
      if (oldValue == newValue) continue;
      int attributeId = g_attributeIds.emplace(name, (int)g_attributeIds.size() + 1).first->second;
      auto o16 = W(oldValue), n16 = W(newValue), e16 = W(name);
      values.push_back([=] { Call("OnValueChange", [&](Callbacks *c, int32_t *r) { return c->v->OnValueChange(c, k[0], k[1], k[3], 0, attributeId, user, o16.c_str(), n16.c_str(), e16.c_str(), r); }); });
    }
  }
  batch.insert(batch.end(), loads.begin(), loads.end());
  auto origin16 = W(origin);
  for (auto &entry : groups) {
    auto key = entry.first;
    Group g = entry.second;
    for (auto *list : {&g.types, &g.created, &g.changed, &g.deleted}) list->push_back(0);  // never a null array
    batch.push_back([=]() mutable {
      Call("OnObjectsChanged", [&](Callbacks *c, int32_t *r) {
        return c->v->OnObjectsChanged(c, user, origin16.c_str(), key[0], key[1], key[2], (int)g.created.size() - 1, g.types.data(), g.created.data(),
                                      (int)g.changed.size() - 1, g.changed.data(), (int)g.deleted.size() - 1, g.deleted.data(), r);
      });
    });
  }
  batch.insert(batch.end(), values.begin(), values.end());
}

// A write outside a transaction commits on its own.
template <class F> static void Write(const std::string &sid, Batch &batch, F change) {
  bool own = g_transactions[sid].empty();
  if (own) g_transactions[sid].push_back(Savepoint{{}, 0, ""});
  try { change(); }
  catch (...) { if (own) Rollback(sid); throw; }
  if (own) Commit(sid, batch);
}

// ---------------------------------------------------------------------------------------------------- objects

static Key TypeKey(int product, const std::string &type) {
  auto t = g_types.find(std::to_string(product) + ":" + type);
  if (t != g_types.end()) return t->second;
  Key k{product, 0, 0, ++g_next[product], 0};
  Object &o = g_objects[k];
  o.type = "objecttype", o.name = type;
  return g_types[std::to_string(product) + ":" + type] = k;
}

static bool IsDescendant(const Key &k, const Key &ancestor, int depth = 0) {
  auto o = g_objects.find(k);
  if (o == g_objects.end() || depth > 100) return false;
  for (auto &p : o->second.parents) if (p == ancestor || IsDescendant(p, ancestor, depth + 1)) return true;
  return false;
}

static Set Descendants(const Key &k) {
  Set result;
  for (auto &o : g_objects) if (IsDescendant(o.first, k)) result.push_back(o.first);
  return result;
}

static Set References(const Object &o, const std::string &attribute) {
  auto a = o.attrs.find(Lower(attribute));
  return a == o.attrs.end() ? Set() : ParseIds(a->second);
}

static Key Create(const std::string &sid, int product, const std::string &type, const std::string &name, const Set &parents) {
  for (auto &p : parents) Get(p);
  Key k{product, 0, 0, ++g_next[product], 0};
  Touch(sid, k);
  Object &o = g_objects[k];
  o.type = type, o.name = name, o.typeKey = TypeKey(product, type);
  o.parents = parents.empty() ? Set{Root(product)} : parents;
  o.attrs["creator"] = IdText(SessionOf(sid).user);
  return k;
}

static Key Copy(const std::string &sid, const Key &source, const Set &parents) {
  Object original = Get(source);
  Key k = Create(sid, source[0], original.type, original.name, parents);
  std::string creator = g_objects[k].attrs["creator"];
  Object &o = g_objects[k];
  o.attrs = original.attrs, o.files = original.files, o.access = original.access;
  o.attrs["creator"] = creator;
  return k;
}

static void CopyChildren(const std::string &sid, const Key &from, const Key &to) {
  Set children;
  for (auto &o : g_objects) if (std::find(o.second.parents.begin(), o.second.parents.end(), from) != o.second.parents.end()) children.push_back(o.first);
  for (auto &child : children) CopyChildren(sid, child, Copy(sid, child, {to}));
}

// ---------------------------------------------------------------------------------------------------- attributes

static const char *PNG_SIGNATURE = "\x89PNG\r\n\x1a\n";
static uint32_t Crc(const uint8_t *p, size_t n, uint32_t c = 0xFFFFFFFF) {
  for (size_t i = 0; i < n; ++i) { c ^= p[i]; for (int k = 0; k < 8; ++k) c = c & 1 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
  return c;
}
static void Big(std::vector<uint8_t> &v, uint32_t x) { for (int s = 24; s >= 0; s -= 8) v.push_back(uint8_t(x >> s)); }
static void Chunk(std::vector<uint8_t> &png, const char *type, const std::vector<uint8_t> &data) {
  Big(png, (uint32_t)data.size());
  std::vector<uint8_t> body(type, type + 4);
  body.insert(body.end(), data.begin(), data.end());
  png.insert(png.end(), body.begin(), body.end());
  Big(png, ~Crc(body.data(), body.size()));
}

// A plain placeholder picture: a grey bar per subobject on white, stored uncompressed.
static std::vector<uint8_t> Placeholder(int bars) {
  int width = 100 + 20 * bars, height = 60;
  std::vector<uint8_t> raw;
  for (int y = 0; y < height; ++y) {
    raw.push_back(0);
    for (int x = 0; x < width; ++x) {
      bool bar = x >= 100 && (x - 100) % 20 < 14 && y >= 10 && y < 50;
      for (int c = 0; c < 3; ++c) raw.push_back(bar ? 128 : 255);
    }
  }
  std::vector<uint8_t> z = {0x78, 0x01};
  uint32_t a = 1, b = 0;
  for (uint8_t byte : raw) a = (a + byte) % 65521, b = (b + a) % 65521;
  for (size_t i = 0; i < raw.size(); i += 65535) {
    size_t n = std::min<size_t>(65535, raw.size() - i);
    z.push_back(i + n == raw.size());
    z.push_back(n & 0xFF), z.push_back(n >> 8), z.push_back(~n & 0xFF), z.push_back((~n >> 8) & 0xFF);
    z.insert(z.end(), raw.begin() + i, raw.begin() + i + n);
  }
  Big(z, b << 16 | a);
  std::vector<uint8_t> png(PNG_SIGNATURE, PNG_SIGNATURE + 8), header;
  Big(header, width), Big(header, height);
  header.insert(header.end(), {8, 2, 0, 0, 0});
  Chunk(png, "IHDR", header);
  Chunk(png, "IDAT", z);
  Chunk(png, "IEND", {});
  return png;
}

static const char *LEVELS[] = {"NoAccess", "Read", "Modify", "Administrator"};

struct Value { bool binary; std::string text; Binary file; };

// Reads one requested attribute of an object. Operations and graphs call back, so they release the lock.
static Value Read(std::unique_lock<std::mutex> &lock, const Query &q, const Key &k, const std::string &request) {
  Params params;
  std::string name = SplitCall(request, params);
  Object &o = Get(k);
  auto text = [](const std::string &s) { return Value{false, s, {}}; };
  auto param = [&](const char *key) { return Option(params, key); };
  if (name == "id") return text(IdText(k));
  if (name == "name") return text(o.name);
  if (name == "type") return text(o.type);
  if (name == "typeid") return text(o.typeKey[0] ? IdText(o.typeKey) : "");
  if (name == "typename") return text(o.type == "powerpointslideshow" ? "PowerPoint slideshow" : o.type);
  if (name == "accesslevel") {
    int level;
    if (!param("userids").empty()) {
      Set users = ParseIds(param("userids"));
      auto a = users.empty() ? o.access.end() : o.access.find(users[0][3]);
      level = a == o.access.end() ? 0 : a->second;
    } else level = UserOf(SessionOf(q.session).user).level;
    return text(Option(q.options, "enumasnumber") == "1" ? std::to_string(level) : LEVELS[std::max(0, std::min(level, 3))]);
  }
  if (name == "portalurl") return text(Ini("WAS Settings", "PortalUrl") + "?id=" + IdText(k) + "&view=" + param("viewname"));
  if (name == "related") return text(o.attrs[Lower(param("hierarchy"))]);
  if (name == "measure.value") return text(o.attrs["value:" + param("series") + ":" + param("period")]);
  if (name == "model" || name == "measure" || name == "measure.periodlevel.period") {
    for (auto &entry : g_objects) {
      const Object &c = entry.second;
      auto attr = [&](const char *a) { auto v = c.attrs.find(a); return v == c.attrs.end() ? std::string() : v->second; };
      if (name == "model" ? c.type == "model" && entry.first[0] == k[0] && c.name == param("name")
          : name == "measure" ? c.type == "measure" && IsDescendant(entry.first, k) && attr("scorecardsymbol") == param("scorecardsymbol") && attr("measuresymbol") == param("measuresymbol")
                              : c.type == "period" && IsDescendant(entry.first, k) && attr("date") == param("date"))
        return text(IdText(entry.first));
    }
    return text("");
  }
  if (name == "graph") {
    int bars = (int)Descendants(k).size();
    lock.unlock();
    void *gauge = nullptr;
    Call("GetGaugeInstance", [&](Callbacks *c, int32_t *r) { return c->v->GetGaugeInstance(c, &gauge, r); });
    if (g_callbacks) g_callbacks->v->FreeGaugeInstance(g_callbacks, gauge);
    lock.lock();
    return Value{true, "", Binary{Placeholder(bars), "graph.png", "image/png"}};
  }
  if (name.compare(0, 11, "_operation_") == 0) {
    std::string operation = name.substr(11);
    auto &stack = g_transactions[q.session];
    int user = !stack.empty() && stack.back().triggeringUserId ? stack.back().triggeringUserId : SessionOf(q.session).user[3];
    int32_t result = -1, hr;
    if (operation == "trigger" && o.type == "workflowticket") {
      auto parameter = W(Option(q.options, "parameter"));
      lock.unlock();
      hr = g_callbacks ? g_callbacks->v->TriggerWorkflow(g_callbacks, user, k[3], parameter.c_str(), &result) : -1;
    } else if (operation == "generatewordreport") {
      auto logon = W(UserOf(SessionOf(q.session).user).logon), id = W(IdText(k));
      lock.unlock();
      hr = g_callbacks ? g_callbacks->v->GenerateWordReport(g_callbacks, logon.c_str(), id.c_str(), &result) : -1;
    } else
      throw CoreError{Error, "Unknown operation " + operation + " for " + IdText(k)};
    lock.lock();
    if (hr < 0 || result != 0) throw CoreError{Fail, "Operation " + operation + " failed with code " + std::to_string(hr < 0 ? hr : result)};
    return text("");
  }
  auto f = o.files.find(name);
  if (f != o.files.end()) return Value{true, "", f->second};
  if (name == "slideshow" || name == "template" || name == "report") return Value{true, "", Binary()};
  auto a = o.attrs.find(name);
  return text(a == o.attrs.end() ? "" : a->second);
}

static void SetAttribute(const std::string &sid, const Key &k, const std::string &attribute, const std::string &value) {
  Params params;
  std::string name = SplitCall(attribute, params);
  Object &o = Get(k);
  Touch(sid, k);
  if (name == "name") o.name = value;
  else if (name == "accesslevel") {
    for (auto &user : ParseIds(Option(params, "userids"))) {
      if (OptionTrue(params, "removeaccess")) o.access.erase(user[3]);
      else o.access[user[3]] = atoi(value.c_str());
    }
  } else if (name == "measure.value") o.attrs["value:" + Option(params, "series") + ":" + Option(params, "period")] = value;
  else if (name == "id" || name.empty()) throw CoreError{Error, "Attribute " + attribute + " can't be set"};
  else o.attrs[name] = value;
}

// ---------------------------------------------------------------------------------------------------- queries

static Query &QueryOf(intptr_t handle) {
  auto q = g_queries.find(handle);
  if (q == g_queries.end()) throw CoreError{ObjectNotFound, "Unknown query handle"};
  return q->second;
}
static std::shared_ptr<Set> SetOf(Query &q, intptr_t handle) {
  if (handle < 0 || handle >= (intptr_t)q.sets.size()) throw CoreError{ObjectNotFound, "Unknown set handle"};
  return q.sets[handle];
}
static intptr_t AddSet(Query &q, const Set &s) {
  q.sets.push_back(std::make_shared<Set>(s));
  return (intptr_t)q.sets.size() - 1;
}
static void Add(Set &s, const Key &k) { if (std::find(s.begin(), s.end(), k) == s.end()) s.push_back(k); }

static Set Evaluate(Query &q, const Set &input, std::string function, const Params &params) {
  function = Lower(Unquote(function));
  Set result;
  auto param = [&](const char *key) { return Option(params, key); };
  if (function == "subobjects") {
    for (auto &k : input) for (auto &d : Descendants(k)) Add(result, d);
  } else if (function == "currentuser") {
    result.push_back(SessionOf(q.session).user);
  } else if (function == "hierarchyroots") {
    std::string h = Lower(param("hierarchy"));
    std::set<Key> members, children;
    for (auto &entry : g_objects) {
      Set refs = References(entry.second, h);
      if (!refs.empty()) members.insert(entry.first);
      for (auto &r : refs) members.insert(r), children.insert(r);
    }
    for (auto &m : input)
      for (auto &k : members)
        if (!children.count(k) && k[0] == m[0] && k[1] == m[1]) Add(result, k);
  } else if (function == "related") {
    std::string h = Lower(param("hierarchy"));
    bool keep = Lower(param("keeporiginals")) == "true", recursive = Lower(param("recursive")) == "true";
    Set work = input;
    for (size_t i = 0; i < work.size(); ++i) {
      if (keep || i >= input.size()) Add(result, work[i]);
      if (i < input.size() || recursive)
        for (auto &r : References(Get(work[i]), h)) if (std::find(work.begin(), work.end(), r) == work.end()) work.push_back(r);
    }
  } else
    throw CoreError{Error, "Unknown function " + function};
  return result;
}

// Criteria: attr="value" terms joined by AND. Criteria that don't parse filter nothing.
static bool Matches(std::unique_lock<std::mutex> &lock, const Query &q, const Key &k, const std::string &criteria) {
  std::string rest = Trim(criteria);
  std::vector<std::pair<std::string, std::string>> terms;
  while (!rest.empty()) {
    size_t eq = rest.find('=');
    if (eq == std::string::npos) return true;
    std::string attr = Trim(rest.substr(0, eq)), after = Trim(rest.substr(eq + 1));
    if (after.empty() || after[0] != '"') return true;
    size_t end = 1;
    while (end < after.size() && after[end] != '"') end += after[end] == '\\' ? 2 : 1;
    if (end >= after.size()) return true;
    terms.push_back({attr, Unquote(after.substr(0, end + 1))});
    rest = Trim(after.substr(end + 1));
    if (!rest.empty()) {
      if (Lower(rest.substr(0, 4)) != "and ") return true;
      rest = Trim(rest.substr(4));
    }
  }
  for (auto &t : terms) if (Read(lock, q, k, t.first).text != t.second) return false;
  return true;
}

static void Put(std::vector<uint8_t> &b, int32_t x) { for (int i = 0; i < 4; ++i) b.push_back(uint8_t(x >> (8 * i))); }
static void Put(std::vector<uint8_t> &b, const std::string &s) {
  std::u16string u = U16(s);
  Put(b, (int32_t)u.size());
  for (char16_t c : u) b.push_back(uint8_t(c)), b.push_back(uint8_t(c >> 8));
}

// ---------------------------------------------------------------------------------------------------- exports

#define EXPORT extern "C" __attribute__((visibility("default")))

EXPORT int32_t iInitialize(DTResult *r, Callbacks *callbacks) {
  std::u16string program, data;
  int32_t code = Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    if (g_callbacks) g_callbacks->v->Release(g_callbacks);
    g_callbacks = callbacks;
    if (callbacks) callbacks->v->AddRef(callbacks);
    program = U16(IniPath(Ini("Core", "ProgramDataFilePath"), true));
    data = U16(IniPath(Ini("Core", "WebServiceDataFilePath"), true));
  });
  if (code != NoError || !callbacks) return code;
  DTSettings settings{program.c_str(), data.c_str()};
  int32_t result = -1, hr = callbacks->v->OnInitializeSettings(callbacks, &settings, &result);
  if (hr < 0 || result != 0) { SetText(r, "OnInitializeSettings failed"); return Fail; }
  return NoError;
}

EXPORT int32_t iInitializeSharedServices(DTResult *r) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    for (const char *type : {"workflow", "workflowticket"})  // workflows first, then their tickets
      for (auto &entry : g_objects)
        if (entry.second.type == type) QueueLoad(entry.first, entry.second, true, batch);
  });
}

EXPORT int32_t iFinalize(DTResult *r) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    if (g_callbacks) g_callbacks->v->Release(g_callbacks);
    g_callbacks = nullptr;
    g_sessions.clear(), g_queries.clear(), g_transactions.clear();
  });
}

EXPORT int32_t iFreeResult(DTResult *r) {
  if (r) free(r->xResult), r->xResult = nullptr, r->iResultLength = 0;
  return NoError;
}

EXPORT int32_t iQueryPrepare(DTResult *r, intptr_t *query, const WCHAR16 *sessionId, const WCHAR16 *options) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    std::string sid = U8(sessionId);
    SessionOf(sid);
    intptr_t handle = ++g_counter;
    g_queries[handle] = Query{sid, ParseOptions(U8(options)), {std::make_shared<Set>()}};
    *query = handle;
  });
}

EXPORT int32_t iQueryFinalize(DTResult *r, intptr_t query) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) { g_queries.erase(query); });
}

EXPORT int32_t iQueryInitializeSet(DTResult *r, intptr_t query, intptr_t *set, const uint8_t *data) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    Query &q = QueryOf(query);
    int32_t count;
    memcpy(&count, data, 4);
    Set ids;
    for (int i = 0; i < count; ++i) {
      Key k;
      memcpy(k.data(), data + 4 + 20 * i, 20);
      Get(k);
      Add(ids, k);
    }
    *set = AddSet(q, ids);
  });
}

EXPORT int32_t iQueryInitializeNamedSet(DTResult *r, intptr_t query, intptr_t *set, const WCHAR16 *name, int32_t) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    Query &q = QueryOf(query);
    auto &named = SessionOf(q.session).namedSets[U8(name)];
    if (!named) named = std::make_shared<Set>();
    q.sets.push_back(named);
    *set = (intptr_t)q.sets.size() - 1;
  });
}

EXPORT int32_t iQueryExecuteObjectOperation(DTResult *r, intptr_t query, intptr_t *set, int32_t type, intptr_t target, intptr_t lhs, intptr_t rhs) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    Query &q = QueryOf(query);
    Set left = *SetOf(q, lhs), right = *SetOf(q, rhs), result;
    auto in = [](const Set &s, const Key &k) { return std::find(s.begin(), s.end(), k) != s.end(); };
    switch (type) {
      case 0: result = right; break;                                                          // Assign
      case 1: case 3: result = left; for (auto &k : right) Add(result, k); break;             // Union, OR
      case 2: for (auto &k : left) if (!in(right, k)) result.push_back(k); break;             // Sub
      case 4:                                                                                 // EOR
        for (auto &k : left) if (!in(right, k)) result.push_back(k);
        for (auto &k : right) if (!in(left, k)) result.push_back(k);
        break;
      case 5: for (auto &k : left) if (in(right, k)) result.push_back(k); break;              // AND
      default: throw CoreError{Error, "Unknown set operation " + std::to_string(type)};
    }
    if (target == -1) *set = AddSet(q, result);
    else *SetOf(q, target) = result, *set = target;
  });
}

EXPORT int32_t iQueryEvaluateFunction(DTResult *r, intptr_t query, intptr_t *out, intptr_t set, const WCHAR16 *function, const uint8_t *data) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    Query &q = QueryOf(query);
    const uint8_t *p = data;
    auto i32 = [&]() { int32_t x; memcpy(&x, p, 4); p += 4; return x; };
    auto str = [&]() {
      int32_t n = i32();
      if (n < 0) return std::string();
      std::u16string u(n, u'\0');
      memcpy(&u[0], p, 2 * n);
      p += 2 * n;
      return U8(u.c_str());
    };
    Params params;
    for (int32_t i = 0, n = i32(); i < n; ++i) {
      std::string name = Lower(Unquote(str()));
      params.push_back({name, Unquote(str())});
    }
    *out = AddSet(q, Evaluate(q, *SetOf(q, set), U8(function), params));
  });
}

EXPORT int32_t iQueryGetResult(DTResult *r, intptr_t query, const WCHAR16 *criteria, const WCHAR16 *sortBy, const WCHAR16 *attributes) {
  std::vector<uint8_t> out;
  int32_t code = Run(r, [&](std::unique_lock<std::mutex> &lock, Batch &) {
    Query q = QueryOf(query);
    Set found;
    for (auto &k : *q.sets[0]) if (g_objects.count(k) || (!k[2] && !k[3] && !k[4])) found.push_back(k);
    Set matched;
    for (auto &k : found) if (Matches(lock, q, k, U8(criteria))) matched.push_back(k);
    std::vector<std::string> orders = SplitTop(U8(sortBy), ",");
    for (auto order = orders.rbegin(); order != orders.rend(); ++order) {  // the first key decides: it sorts last
      std::vector<std::string> words = SplitTop(*order, " \t");
      bool descending = words.size() > 1 && Lower(words[1]) == "desc";
      std::map<Key, std::string> keys;
      for (auto &k : matched) keys[k] = Read(lock, q, k, words[0]).text;
      std::stable_sort(matched.begin(), matched.end(), [&](const Key &a, const Key &b) { return descending ? keys[b] < keys[a] : keys[a] < keys[b]; });
    }
    std::vector<std::string> requests = SplitTop(U8(attributes), ", \t");
    Put(out, 0), Put(out, 0), Put(out, (int32_t)matched.size()), Put(out, (int32_t)matched.size()), Put(out, (int32_t)matched.size());
    for (auto &k : matched) {
      out.push_back(0);  // a Container per object, with the id as its one attribute
      Put(out, "object"), Put(out, 1);
      out.push_back(6), Put(out, "id"), Put(out, 0), Put(out, IdText(k));
      std::vector<std::pair<std::string, Value>> children;
      for (auto &request : requests) {
        std::string label = Trim(request.substr(0, request.find('(')));
        bool seen = false;
        for (auto &c : children) seen |= c.first == label;
        if (!seen) children.push_back({label, Read(lock, q, k, request)});
      }
      Put(out, (int32_t)children.size());
      for (auto &c : children) {
        out.push_back(c.second.binary ? 5 : 2), Put(out, c.first), Put(out, 0);
        if (!c.second.binary) { Put(out, c.second.text); continue; }
        Put(out, (int32_t)c.second.file.data.size());
        out.insert(out.end(), c.second.file.data.begin(), c.second.file.data.end());
        Put(out, c.second.file.fileName), Put(out, c.second.file.mimeType);
      }
    }
  });
  if (code == NoError) SetBytes(r, out);
  return code;
}

static void CheckUser(const std::string &logon, const std::string &password, bool sso, bool checkPassword, const User *&user) {
  user = nullptr;
  for (auto &u : g_users) if (u.logon == logon && !logon.empty()) user = &u;
  if (!user || (checkPassword && !sso && user->password != password)) throw CoreError{Fail, "Authentication failed"};
}

EXPORT int32_t iAuthenticate(DTResult *r, const WCHAR16 *logon, const WCHAR16 *password, int32_t sso, int32_t checkPassword) {
  std::string sid;
  int32_t code = Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    const User *user;
    CheckUser(U8(logon), U8(password), sso, checkPassword, user);
    sid = "S" + std::to_string(++g_counter) + "-" + std::to_string(rand() % 100000);
    g_sessions[sid] = Session{user->key, {}};
  });
  if (code == NoError) SetText(r, sid);
  return code;
}

EXPORT int32_t iAuthenticateAndCheckLicense(DTResult *r, const WCHAR16 *logon, const WCHAR16 *password, int32_t sso, int32_t checkPassword, int32_t) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    const User *user;
    CheckUser(U8(logon), U8(password), sso, checkPassword, user);  // the licence is refused: no session
  });
}

EXPORT int32_t iLogOff(DTResult *r, const WCHAR16 *sessionId) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) {
    std::string sid = U8(sessionId);
    while (!g_transactions[sid].empty()) Rollback(sid);
    g_transactions.erase(sid);
    g_sessions.erase(sid);
    for (auto q = g_queries.begin(); q != g_queries.end();) q = q->second.session == sid ? g_queries.erase(q) : std::next(q);
  });
}

EXPORT int32_t iSetAttributeValue(DTResult *r, const WCHAR16 *sessionId, const WCHAR16 *objectIds, const WCHAR16 *attribute, const WCHAR16 *value, const WCHAR16 *) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    std::string sid = U8(sessionId);
    SessionOf(sid);
    Write(sid, batch, [&] { for (auto &k : ParseIds(U8(objectIds))) SetAttribute(sid, k, U8(attribute), U8(value)); });
  });
}

EXPORT int32_t iSetBinaryData(DTResult *r, const WCHAR16 *sessionId, const WCHAR16 *objectIds, const WCHAR16 *attribute, const WCHAR16 *,
                              const WCHAR16 *fileName, const WCHAR16 *mimeType, int32_t size, const uint8_t *data) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    std::string sid = U8(sessionId);
    SessionOf(sid);
    Write(sid, batch, [&] {
      for (auto &k : ParseIds(U8(objectIds))) {
        Object &o = Get(k);
        Touch(sid, k);
        o.files[Lower(Trim(U8(attribute)))] = Binary{std::vector<uint8_t>(data, data + (data ? size : 0)), U8(fileName), U8(mimeType)};
      }
    });
  });
}

EXPORT int32_t iStartTransaction(DTResult *r, const WCHAR16 *sessionId, int32_t triggeringUserId, const WCHAR16 *options) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) { g_transactions[U8(sessionId)].push_back(Savepoint{{}, triggeringUserId, U8(options)}); });
}

// The third argument is nonzero to commit (the managed side's meaning), zero to roll back.
EXPORT int32_t iEndTransaction(DTResult *r, const WCHAR16 *sessionId, int32_t commit, const WCHAR16 *) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    if (commit) Commit(U8(sessionId), batch);
    else Rollback(U8(sessionId));
  });
}

EXPORT int32_t iCreateObject(DTResult *r, const WCHAR16 *sessionId, const WCHAR16 *namespaceId, const WCHAR16 *type, const WCHAR16 *name, const WCHAR16 *parentIds, const WCHAR16 *options) {
  std::string ids;
  int32_t code = Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    std::string sid = U8(sessionId);
    SessionOf(sid);
    Params opts = ParseOptions(U8(options));
    Set parents = ParseIds(U8(parentIds));
    Write(sid, batch, [&] {
      if (Option(opts, "copyfrom").empty()) {
        Key product;
        if (!ParseId(U8(namespaceId), product)) throw CoreError{Error, "Unknown namespace " + U8(namespaceId)};
        if (U8(type).empty()) throw CoreError{Error, "No object type given"};
        ids = IdText(Create(sid, product[0], U8(type), U8(name), parents));
        return;
      }
      Set created;
      for (auto &source : ParseIds(Option(opts, "copyfrom"))) {
        Set copyParents = parents;
        if (OptionTrue(opts, "keeporiginalparents") || (parents.empty() && !OptionTrue(opts, "clearparents")))
          for (auto &p : Get(source).parents) Add(copyParents, p);
        Key copy = Copy(sid, source, copyParents);
        if (!U8(name).empty()) g_objects[copy].name = U8(name);
        if (OptionTrue(opts, "recursive")) CopyChildren(sid, source, copy);
        created.push_back(copy);
      }
      ids = IdList(created);
    });
  });
  if (code == NoError) SetText(r, ids);
  return code;
}

EXPORT int32_t iDeleteObject(DTResult *r, const WCHAR16 *sessionId, const WCHAR16 *objectIds, const WCHAR16 *options) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    std::string sid = U8(sessionId);
    SessionOf(sid);
    Set ids = ParseIds(U8(objectIds));
    bool recursive = OptionTrue(ParseOptions(U8(options)), "recursive");
    Write(sid, batch, [&] {
      Set doomed;
      for (auto &k : ids) {
        if (!g_objects.count(k) || k == Root(k[0])) throw CoreError{ObjectNotFound, "Object not found: " + IdText(k)};
        Add(doomed, k);
        if (recursive) for (auto &d : Descendants(k)) Add(doomed, d);
      }
      for (auto &k : doomed) Touch(sid, k), g_objects.erase(k);
      auto gone = [&](const Key &p) { return std::find(doomed.begin(), doomed.end(), p) != doomed.end(); };
      for (auto &entry : g_objects) {  // children left without a parent move under their product root
        Set &parents = entry.second.parents;
        if (std::none_of(parents.begin(), parents.end(), gone)) continue;
        Touch(sid, entry.first);
        parents.erase(std::remove_if(parents.begin(), parents.end(), gone), parents.end());
        if (parents.empty()) parents.push_back(Root(entry.first[0]));
      }
    });
  });
}

EXPORT int32_t iModifyReference(DTResult *r, const WCHAR16 *sessionId, const WCHAR16 *objectIds, const WCHAR16 *attribute, const WCHAR16 *targetIds, const WCHAR16 *options) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &batch) {
    std::string sid = U8(sessionId);
    SessionOf(sid);
    Params opts = ParseOptions(U8(options));
    Set targets = ParseIds(U8(targetIds));
    for (auto &t : targets) Get(t);
    Write(sid, batch, [&] {
      for (auto &k : ParseIds(U8(objectIds))) {
        Object &o = Get(k);
        Touch(sid, k);
        Set refs = OptionTrue(opts, "addreference") || OptionTrue(opts, "removereference") ? References(o, U8(attribute)) : Set();
        for (auto &t : targets) {
          if (OptionTrue(opts, "removereference")) refs.erase(std::remove(refs.begin(), refs.end(), t), refs.end());
          else Add(refs, t);
        }
        o.attrs[Lower(Trim(U8(attribute)))] = IdList(refs);
      }
    });
  });
}

EXPORT int32_t iGetUserIdForSessionId(DTResult *r, const WCHAR16 *sessionId, int32_t *userId) {
  return Run(r, [&](std::unique_lock<std::mutex> &, Batch &) { *userId = SessionOf(U8(sessionId)).user[3]; });
}

EXPORT int32_t iWriteLogEntry(const WCHAR16 *module, const WCHAR16 *message, int32_t errorCode) {
  {
    std::lock_guard<std::mutex> guard(g_lock);
    Load();
  }
  WriteLog(U8(module), U8(message), errorCode);
  return NoError;
}

EXPORT int32_t iReadIniSetting(DTResult *r, const WCHAR16 *section, const WCHAR16 *key) {
  std::string value;
  Run(r, [&](std::unique_lock<std::mutex> &, Batch &) { value = Ini(U8(section), U8(key)); });
  SetText(r, value);
  return NoError;
}

// Licences are always refused: no feature bit stays set.
EXPORT int32_t iCheckLicenses(DTResult *, int32_t *mask) {
  *mask = 0;
  return NoError;
}

EXPORT void TestDLLLoading() {}
