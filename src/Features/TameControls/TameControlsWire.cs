/*
 * Carries one tamed-animal command as a fixed sequence of fields. Pack writes them into a ZPackage
 * and Read reads them back in the same order. Read accepts only a package of exactly 56 bytes that
 * it reads to the end.
 */
namespace HeimKit.Features.TameControls
{
    internal readonly struct TameControlsWire
    {
        internal const string ToHost = "HeimKit_TameControls_Request1";
        internal const string ToClient = "HeimKit_TameControls_Reply1";
        internal readonly TameMessage Kind;
        internal readonly int Number, Value;
        internal readonly double Expires;
        internal readonly ZDOID Actor,Animal,Target;

        internal TameControlsWire(TameMessage kind,int number=0,ZDOID actor=default,ZDOID animal=default,ZDOID target=default,
            int value=0,double expires=0)
        {
            Kind=kind;Number=number;Actor=actor;Animal=animal;Target=target;Value=value;Expires=expires;
        }
        /// <summary>
        /// Only Pet and Attack can start anything. The sender must match the acting player, the
        /// number must be newer than the last one accepted, and the expiry must be no earlier than
        /// now and at most 10 ahead. With now=100, expiry 105 passes, while 99 and 111 fail.
        /// </summary>
        internal bool CanStart(ZDOID actor,int latest,double now)=>
            Kind==TameMessage.PetRequest || Kind==TameMessage.Designate?Actor==actor && Number>latest && Expires>=now && Expires-now<=10:false;
        internal ZPackage Pack(){ZPackage p=new();p.Write((int)Kind);p.Write(Number);p.Write(Actor);p.Write(Animal);
            p.Write(Target);p.Write(Value);p.Write(Expires);return p;}
        internal static bool Read(ZPackage p,out TameControlsWire message)
        {
            message=default;
            // The exact size check rejects short and padded packages before any field is read.
            if(p==null || p.Size()!=56)return false;
            try
            {message=new((TameMessage)p.ReadInt(),p.ReadInt(),p.ReadZDOID(),p.ReadZDOID(),p.ReadZDOID(),p.ReadInt(),p.ReadDouble());
                // A package counts as valid only when every byte has been consumed.
                return p.GetPos()==p.Size();}
            catch(System.IO.EndOfStreamException){return false;}
        }
    }
}
