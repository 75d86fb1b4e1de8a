using System;
using System.Collections;

namespace DORNEMEX.Utility.Coroutines
{
    // Runs a generator as a nested coroutine and keeps the T that it yields instead of passing
    // that on as a wait instruction.
    public class ProductiveCoroutine<T> : IEnumerator
    {
        readonly IEnumerator m_generator;
        T m_value;
        object m_current;

        public ProductiveCoroutine(IEnumerator generator)
        {
            m_generator = generator;
        }

        public object Current
        {
            get { return m_current; }
        }

        public bool MoveNext()
        {
            while (m_generator.MoveNext())
            {
                if (m_generator.Current is T)
                {
                    m_value = (T)m_generator.Current;
                    continue;
                }
                m_current = m_generator.Current;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public T Value()
        {
            return m_value;
        }
    }
}
