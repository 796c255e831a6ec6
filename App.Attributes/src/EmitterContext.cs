/*
 * Gives derived writers read access to the emitter passed in at construction, which never changes
 * afterwards.
 */
using Bridge.Contract;

namespace App.Attributes
{
    internal abstract class EmitterContext
    {
        private readonly IEmitter emitter;

        protected EmitterContext(IEmitter emitter)
        {
            this.emitter = emitter;
        }

        public IEmitter GetEmitter()
        {
            return this.emitter;
        }
    }
}
