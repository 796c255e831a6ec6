// STAND-IN. The library's real string table is hidden from the reader and is not reproduced here.
// Every member returns its own name, so the library fails closed: no activation key or token
// verifies, no owner setting matches, and every wallet is on the Community plan.
namespace Bridge.Licensing
{
    internal static class ResourceStrings
    {
        internal static string A() { return nameof(A); }
        internal static string B() { return nameof(B); }
        internal static string C() { return nameof(C); }
        internal static string D() { return nameof(D); }
        internal static string E() { return nameof(E); }
        internal static string F() { return nameof(F); }
        internal static string G() { return nameof(G); }
        internal static string H() { return nameof(H); }
        internal static string HashSalt() { return nameof(HashSalt); }
        internal static string I() { return nameof(I); }
        internal static string J() { return nameof(J); }
        internal static string K() { return nameof(K); }
        internal static string L() { return nameof(L); }
        internal static string M() { return nameof(M); }
        internal static string N() { return nameof(N); }
        internal static string O() { return nameof(O); }
        internal static string P() { return nameof(P); }
        internal static string Q() { return nameof(Q); }
        internal static string R() { return nameof(R); }
        internal static string S() { return nameof(S); }
        internal static string T() { return nameof(T); }
        internal static string U() { return nameof(U); }
        internal static string V() { return nameof(V); }
        internal static string W() { return nameof(W); }
        internal static string X() { return nameof(X); }
        internal static string Y() { return nameof(Y); }
        internal static string Z() { return nameof(Z); }
        internal static string a() { return nameof(a); }
        internal static string aG() { return nameof(aG); }
        internal static string aH() { return nameof(aH); }
        internal static string aI() { return nameof(aI); }
        internal static string af() { return nameof(af); }
        internal static string ag() { return nameof(ag); }
        internal static string ah() { return nameof(ah); }
        internal static string b() { return nameof(b); }
        internal static string c() { return nameof(c); }
        internal static string d() { return nameof(d); }
        internal static string e() { return nameof(e); }
        internal static string f() { return nameof(f); }
        internal static string g() { return nameof(g); }
        internal static string h() { return nameof(h); }
        internal static string i() { return nameof(i); }
        internal static string j() { return nameof(j); }
        internal static string k() { return nameof(k); }
        internal static string l() { return nameof(l); }
        internal static string m() { return nameof(m); }
        internal static string n() { return nameof(n); }
        internal static string o() { return nameof(o); }
        internal static string p() { return nameof(p); }
        internal static string q() { return nameof(q); }
        internal static string r() { return nameof(r); }
        internal static string s() { return nameof(s); }
        internal static string t() { return nameof(t); }
        internal static string u() { return nameof(u); }
        internal static string v() { return nameof(v); }
        internal static string w() { return nameof(w); }
        internal static string x() { return nameof(x); }
        internal static string y() { return nameof(y); }
    }
}
