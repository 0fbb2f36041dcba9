// Base of the Outlook stand-in's objects. Mono counts an object as a COM object, as
// Marshal.ReleaseComObject wants it, only when its class derives from a class marked import.
// C# gives such a class an internal-call constructor that Mono cannot run, so it is written in IL
// with a plain one. Each derived class registers its creation callback in its static constructor.
.assembly extern mscorlib { .publickeytoken = (B7 7A 5C 56 19 34 E0 89) .ver 4:0:0:0 }
.assembly ComObject { .ver 1:0:0:0 }
.module ComObject.dll

.class public auto ansi import beforefieldinit Stubs.ComObject extends [mscorlib]System.Object
{
  .method public hidebysig specialname rtspecialname instance void .ctor() cil managed
  {
    ldarg.0
    call instance void [mscorlib]System.Object::.ctor()
    ret
  }
}
